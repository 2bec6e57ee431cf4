/*
 * Shows the status of one backup job, including its target device, schedule, real-time flag and
 * the shadow-drive hide/show control, and runs that hide/show as a multi-step exchange with the
 * background service. The constructor looks the job up by the GUID held in the item's path and
 * matches its target signature against the device list to fill the panel. A hide request first
 * sends an open-handle check for the device's drive letters, and a show request skips that check.
 * OpenHandlesCompleted then sends the offline request, and OfflineCompleted shows the result for
 * five seconds before OfflineTimer_Tick restores the controls. The static mOfflineDrive flag
 * carries the requested direction through these steps.
 */
using System;
using BackupUtilities;
using RestoreData.DataAccess;
using RestoreData.Dialogs;
using RestoreData.Model;
using BackupSettings.Model;
using RestoreData.Resources;
using RestoreData.TreeBrowser.Controllers;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.ServiceProcess;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusData.xaml
    /// </summary>
    public partial class StatusData : UserControl
    {
        // Properties
        private Devices mDevice = null;
        /// <summary>
        /// Created anew on each OfflineCompleted call and stopped on its first tick, so it works as
        /// a one-shot five-second delay.
        /// </summary>
        private DispatcherTimer mStatusTimer;
        /// <summary>
        /// Static, so every StatusData instance shares it: true means the current request is to
        /// hide the drive, false means to show it.
        /// </summary>
        private static bool mOfflineDrive = true;
        private bool status;

        public StatusData(DirectoryDisplayItem ddi)
        {
            InitializeComponent();

            // Backup job name
            tbJobName.Text = ddi.Name;

            int triggerCount = 0;
            // The ransomware panel is visible only for ConfigExecutiveSoftware configurations that
            // are not trials; otherwise it is hidden but still laid out.
            gridRansom.Visibility = BackupUtilities.BackupConfig.Instance.ConfigExecutiveSoftware && (BackupUtilities.SoftwareTrial.IsTrial == false) ? Visibility.Visible : Visibility.Hidden;

            try
            {
                // load databases
                MainWindow.Instance.devices.LoadDevices(false, true, false );

                // Get the job by searching all the BackupJobs and comparing JobId's
                BackupJobs bj = BackupJobRepository.Instance.mJobs.FirstOrDefault(i => i.JobId == new Guid(ddi.Path));
                if (bj != null)
                {
                    try
                    {
                        if (MainWindow.Instance.devices.mDeviceSigLookup.ContainsKey(bj.TargetSignature))
                        {
                            mDevice = MainWindow.Instance.devices.mDeviceSigLookup[bj.TargetSignature];
                            tbBackupDevice.Text = mDevice.DeviceModel;
                            tbHostCap.Text = mDevice.DeviceCapacityStr;
                            // The leading space lets this text sit directly after the device model
                            // on the same line.
                            tbConnected.Text = ( mDevice.IsDeviceConnected == true ) ? " (Connected)" : " (Disconnected)";
                            tbConnected.Foreground = (mDevice.IsDeviceConnected == true) ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Maroon);
                            // The hide/show controls are usable only when the device is currently
                            // connected and the configuration flag is set.
                            gridRansom.IsEnabled = mDevice.IsDeviceConnected && BackupUtilities.BackupConfig.Instance.ConfigExecutiveSoftware;
                            btnOffline.Content = (mDevice.IsDeviceProtected == true) ? "Show" : "Hide";
                            tbOfflineStatus.Text = (mDevice.IsDeviceProtected == true) ? "Hidden" : "Visible";
                            imgRansom.Source = new BitmapImage( new Uri( (mDevice.IsDeviceProtected==true) ? "pack://application:,,,/AppImages;component/Images/Enable.png" : "pack://application:,,,/AppImages;component/Images/Disable.png", UriKind.Absolute ));
                        }
                        else
                        {
                            tbBackupDevice.Text = "Unknown";
                            tbHostCap.Text = "Unknown";
                            btnOffline.Content = "Hidden";
                            tbOfflineStatus.Text = "Visible";
                            gridRansom.IsEnabled = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.Instance.mAppLog.LogError("RestoreData.TreeBrowser.Views.StatusSystem: Exception error=" + ex.Message);
                    }

                    // The panel's bindings receive the job's ransomware-protection flag as a plain
                    // bool DataContext.
                    gridRansom.DataContext = bj.IsRansomwareProtection;
                    // Sets the button and status text again, outside the inner try, so these
                    // labels come from this block whatever the first block did; an unknown device
                    // ends with "Hide"/"Visible".
                    if (MainWindow.Instance.devices.mDeviceSigLookup.ContainsKey(bj.TargetSignature) == true)
                    {
                        mDevice = MainWindow.Instance.devices.mDeviceSigLookup[bj.TargetSignature];
                        btnOffline.Content = (mDevice.IsDeviceProtected == true) ? "Show" : "Hide";
                        tbOfflineStatus.Text = (mDevice.IsDeviceProtected == true) ? "Hidden" : "Visible";
                    }
                    else
                    {
                        btnOffline.Content = "Hide";
                        tbOfflineStatus.Text = "Visible";
                    }

                    // Get schedule
                    var schedule = bj.Schedule;
                    // Trigger slots map by position: 0 is daily, 1 to 7 are weekly Sunday to
                    // Saturday, and 8 onward are monthly days. For example, index 9 gives day 2 in
                    // the monthly text.
                    int index = 0;
                    // Daily triggers
                    foreach (var trigger in schedule.triggers)
                    {
                        // A zero entry is an unused slot and adds nothing.
                        if (index == 0 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[0], AppStrings.Scheduler_DailyAt);
                            triggerCount++;
                        }
                        else if (index == 1 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[1], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySun));
                            triggerCount++;
                        }
                        else if (index == 2 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[2], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayMon));
                            triggerCount++;
                        }
                        else if (index == 3 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[3], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayTue));
                            triggerCount++;
                        }
                        else if (index == 4 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[4], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayWed));
                            triggerCount++;
                        }
                        else if (index == 5 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[5], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayThu));
                            triggerCount++;
                        }
                        else if (index == 6 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[6], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayFri));
                            triggerCount++;
                        }
                        else if (index == 7 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[7], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySat));
                            triggerCount++;
                        }
                        // Monthly triggers
                        else if (index > 7 && trigger != 0)
                        {
                            tbSchedule.Text += GetTriggerString(schedule.triggers[index], AppStrings.Scheduler_MonthlyAt.Replace("#", (index - 7).ToString()));
                            triggerCount++;
                        }
                        // At most three non-zero triggers are listed. After the third one the loop
                        // stops, even if later slots are set.
                        if (triggerCount >= 3)
                        {
                            break;
                        }
                        index++;
                    }
                }

                // This also applies when no job matched, because triggerCount is still zero then.
                if (triggerCount == 0)
                {
                    tbSchedule.Text = "None";
                }

                // Real time watch
                tbRealOn.Text = (bj.IsRealTimeBackup == true) ? AppStrings.Button_Yes : AppStrings.Button_No;
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("StatusSystem error=" + ex.Message);
            }
        }

        /// <summary>
        /// Decodes a packed trigger, with the hour in the bits above the low byte and the minute in
        /// the low byte, and returns the title, the time and a line break. An hour of 24 becomes
        /// midnight. For example, 0x0E1E gives hour 14 and minute 30, shown in the current
        /// culture's short time format. A zero trigger returns an empty string.
        /// </summary>
        private string GetTriggerString(int trigger, string timeSelTitle)
        {
            if (trigger != 0)
            {
                int hr = (trigger >> 8) != 24 ? Convert.ToInt16(trigger >> 8) : 0;
                int min = (Convert.ToInt16(trigger & 0xff));
                // Only the hour and minute matter. Day 1 of the current month is used so the
                // DateTime is always valid.
                DateTime dt1 = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, hr, min, 0);
                string time = dt1.ToShortTimeString();
                return timeSelTitle + time + "\r\n";
            }
            return string.Empty;
        }

        private void OfflineClick(object sender, RoutedEventArgs e)
        {
            PipeServer.MessageStruct message;
            // The button text records the requested action, so "Hide" means hide the drive and
            // anything else means show it.
            mOfflineDrive = (btnOffline.Content.ToString() == "Hide") ? true : false;

            // Disabled here so the request can't be started twice while the service is working.
            // OfflineTimer_Tick re-enables it, and so does the open-handle popup path.
            gridRansom.IsEnabled = false;

            // Showing the drive needs no open-handle check, so it goes straight to sending the
            // offline-state request.
            if ( mOfflineDrive == false )
            {
                OpenHandlesCompleted(false, "");
                return;
            }

            // Get drive letters for the device
            string drivesToCheck = string.Empty;
            var drives = new BackupUtilities.PartitionList(mDevice.DeviceSignature, MainWindow.Instance.mAppLog).GetDevicePartitions();
            foreach (var drive in drives)
            {
                // Only ordinary lettered partitions are checked. A partition is skipped if it is a
                // maintenance partition, has bit 0 of its GPT attributes set, or has no letter
                // from A to Z.
                if (drive.isMaintenance == false && (drive.gptAttributes & 1ul) != 1ul && drive.driveLetter >= 'A' && drive.driveLetter <= 'Z')
                {
                    drivesToCheck += drive.driveLetter.ToString();
                }
            }

            // Fall back to the device's drive letters
            if ( string.IsNullOrWhiteSpace( drivesToCheck ) == true )
            {
                drivesToCheck = mDevice.DeviceLetters;
            }

            // With no letters at all there is nothing to check, so the request proceeds as if no
            // handles were open.
            if (string.IsNullOrWhiteSpace(drivesToCheck) == true)
            {
                OpenHandlesCompleted(false, "");
                return;
            }

            // Ask the service to check the drives for open handles
            message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.ServicePipe_NotifyCheckForOpenHandles;
            // Sends the drive letters concatenated without separators, for example "/D EF /P
            // RESTORE" for drives E and F.
            message.message = "/D " + drivesToCheck + " /P RESTORE";
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("OfflineClick: SendMessage=CheckForOpenHandles -> " + drivesToCheck);
        }

        /// <summary>
        /// Continues a hide/show request once the open-handle result is known; OfflineClick also
        /// calls it directly with false. Open handles are reported in a popup, and only an explicit
        /// false result cancels. mDevice must already be set.
        /// </summary>
        public void OpenHandlesCompleted( bool isOpenHandles, string output )
        {
            if ( isOpenHandles == true )
            {
                var handleMessage = BackupUtilities.BackupUtil.GetOpenHandleMessage( output );

                // Re-enabled before the popup so the controls stay usable if the user cancels.
                gridRansom.IsEnabled = true;
                var popup = new PopupDialog(global::Shared.SkinSettingsAccess.ProductName, handleMessage, true, true);
                bool? bRet = popup.ShowDialog();
                if (bRet == false)
                {
                    return;
                }
            }

            gridRansom.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            // Read again from the button because this method can be entered without OfflineClick
            // setting the flag first.
            mOfflineDrive = (btnOffline.Content.ToString() == "Hide") ? true : false;

            gridRansom.IsEnabled = false;
            string offLine = ((mOfflineDrive == true) ? "1" : "0");

            // Send message to service to change the drive's offline state
            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.ServicePipe_NotifyGoOffline;
            message.message = "/L " + offLine + " /D " + mDevice.DeviceSignature;
            // Set before sending so the main window already expects the target-status reply when
            // it arrives.
            MainWindow.Instance.mWaitingForTargetStatus = true;
            MainWindow.Instance.mServicePipe.SendMessage(message);
            MainWindow.Instance.mAppLog.LogText("OfflineClick: SendMessage=TargetStatus -> " + mDevice.AlternateId);
        }

        /// <summary>
        /// Shows the outcome of the offline-state request for five seconds. On error it flips
        /// mOfflineDrive back, so the message and the restored labels describe the state the drive
        /// kept.
        /// </summary>
        public void OfflineCompleted(bool error)
        {
            // Restart external device connected message
            Mediator.NotifyColleagues("externalDeviceConnected", null);

            if (error == true)
            {
                //Undo change
                mOfflineDrive = (mOfflineDrive == true) ? false : true;
            }

            // The controls are hidden while the result message is shown and brought back by
            // OfflineTimer_Tick.
            gridRansom.Visibility = Visibility.Hidden;
            tbStatusRansom.Foreground = error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green);
            if (mOfflineDrive == true)
            {
                tbStatusRansom.Text = error ? "Hide Shadow Drive failed!" : "Hide Shadow Drive succeeded!";
            }
            else
            {
                tbStatusRansom.Text = error ? "Show Shadow Drive failed!" : "Show Shadow Drive succeeded!";
            }
            tbStatusRansom.Visibility = Visibility.Visible;
            mStatusTimer = new DispatcherTimer();
            mStatusTimer.Interval = TimeSpan.FromSeconds(5);
            mStatusTimer.Tick += new EventHandler(OfflineTimer_Tick);
            mStatusTimer.Start();
        }

        /// <summary>
        /// Runs once per result message and restores the panel to match mOfflineDrive. After a
        /// successful show it also reloads devices and jobs, then clears the wait cursor set in
        /// OpenHandlesCompleted.
        /// </summary>
        private void OfflineTimer_Tick(object sender, EventArgs e)
        {
            mStatusTimer.Stop();

            // Reload jobs as they are changed
            if ( mOfflineDrive == false )
            {
                // Reloading runs only when the drive ended up visible, so the job list picks up
                // the drive that is accessible again.
                MainWindow.Instance.devices.LoadDevices(false, true, true);
                MainWindow.Instance.mJobs.LoadBackupJobs(MainWindow.Instance.devices);
                MainWindow.Instance.devices.ConvertJobItemsFromStringsToLetters();
                MainWindow.Instance.mAppLog.LogText("OfflineTimer_Tick: Re-loading backup jobs");
            }

            tbOfflineStatus.Text = (mOfflineDrive == true) ? "Hidden" : "Visible";
            btnOffline.Content = (mOfflineDrive == true) ? "Show" : "Hide";
            imgRansom.Source = new BitmapImage(new Uri((mOfflineDrive == true) ? "pack://application:,,,/AppImages;component/Images/Enable.png" : "pack://application:,,,/AppImages;component/Images/Disable.png", UriKind.Absolute));
            gridRansom.Visibility = Visibility.Visible;
            tbStatusRansom.Visibility = Visibility.Hidden;
            Mouse.OverrideCursor = null;
            gridRansom.IsEnabled = true;
        }
    }
}
