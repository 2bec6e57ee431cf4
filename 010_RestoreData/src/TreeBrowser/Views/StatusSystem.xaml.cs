using BackupUtilities;
using RestoreData.DataAccess;
using RestoreData.Model;
using BackupSettings.Model;
using RestoreData.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusSystem.xaml
    /// </summary>
    public partial class StatusSystem : UserControl
    {
        /// <summary>
        /// Target device
        /// </summary>
        private Devices mDevice = null;
        /// <summary>
        /// Setup timer for status
        /// </summary>
        private DispatcherTimer mStatusTimer = null;
        /// <summary>
        /// Switch to create/remove menu
        /// </summary>
        private bool mCreateMenu = true;
        /// <summary>
        /// Switch to hide/show drive
        /// </summary>
        private static bool mOfflineDrive = true;
        /// <summary>
        /// Current job
        /// </summary>
        private BackupJobs mJob = null;

        /// <summary>
        /// Updated status
        /// </summary>
        private bool status = false;

        /// <summary>
        /// Constructor to create the status page for the system backup job
        /// </summary>
        /// <param name="jobName">Name of the job to show</param>
        public StatusSystem(string jobName)
        {
            InitializeComponent();

            tbJobName.Text = jobName;

            // The schedule rows appear only in the executive configuration.
            tbSchedDesc.Visibility = BackupConfig.Instance.ConfigExecutiveSoftware ? Visibility.Visible : Visibility.Hidden;
            tbSchedule.Visibility = BackupConfig.Instance.ConfigExecutiveSoftware ? Visibility.Visible : Visibility.Hidden;
            // The shadow drive row appears only in the executive or professional configuration,
            // and never in a trial.
            gridRansom.Visibility = (BackupConfig.Instance.ConfigExecutiveSoftware || BackupConfig.Instance.ConfigProfessionalSoftware) && !SoftwareTrial.IsTrial ? Visibility.Visible : Visibility.Hidden;
            #region "System Status"
            try
            {
                // Reload devices to pick up changes to Job Filters
                MainWindow.Instance.devices.LoadDevices(false, true, false);
                // Take the system backup job
                mJob = BackupJobRepository.Instance.mJobs[BackupJobRepository.Instance.mSystemJobIndex];
                // mJob may be null here, so schedule can be null too. The signature lookup below
                // then throws into its own catch.
                BackupSchedule schedule = mJob?.Schedule;
                // Look up the target device of the job
                try
                {
                    // When the target signature is not found, mDevice stays null. OfflineClick and
                    // OpenHandlesCompleted read mDevice, and disabling both grids in the else
                    // branch keeps their buttons from being clicked.
                    if (MainWindow.Instance.devices.mDeviceSigLookup.ContainsKey(mJob.TargetSignature))
                    {
                        mDevice = MainWindow.Instance.devices.mDeviceSigLookup[mJob.TargetSignature];
                        tbBackupDevice.Text = mDevice.DeviceModel;
                        tbHostCap.Text = mDevice.DeviceCapacityStr;
                        tbConnected.Text = mDevice.IsDeviceConnected ? " (Connected)" : " (Disconnected)";
                        tbConnected.Foreground = mDevice.IsDeviceConnected ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Maroon);
                        gridMenu.IsEnabled = mDevice.IsDeviceConnected;
                        gridRansom.IsEnabled = mDevice.IsDeviceConnected && (BackupConfig.Instance.ConfigExecutiveSoftware || BackupConfig.Instance.ConfigProfessionalSoftware);
                        // The boot menu counts as present only when the configured boot menu
                        // device is this device.
                        btnBoot.Content = BackupConfig.Instance.StartupBootMenuDevice == mDevice.DeviceSignature ? "Remove Boot Menu" : "Create Boot Menu";
                        btnOffline.Content = mDevice.IsDeviceProtected ? "Show" : "Hide";
                        tbOfflineStatus.Text = mDevice.IsDeviceProtected ? "Hidden" : "Visible";
                        tbStartupMenu.Text = BackupConfig.Instance.StartupBootMenuDevice == mDevice.DeviceSignature ? "YES" : "NO";
                        // The Enable icon marks a hidden (protected) drive and Disable a visible
                        // one.
                        imgRansom.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(mDevice.IsDeviceProtected ? "pack://application:,,,/AppImages;component/Images/Enable.png" : "pack://application:,,,/AppImages;component/Images/Disable.png", UriKind.Absolute));
                    }
                    else
                    {
                        tbBackupDevice.Text = "Unknown";
                        tbHostCap.Text = "Unknown";
                        btnOffline.Content = "Hidden";
                        tbOfflineStatus.Text = "Visible";
                        tbStartupMenu.Text = "NO";
                        gridMenu.IsEnabled = false;
                        gridRansom.IsEnabled = false;
                    }
                }
                catch (Exception ex) { MainWindow.Instance.mAppLog.LogError($"RestoreData.TreeBrowser.Views.StatusSystem: Exception error={ex.Message}"); }
                // Reconstruct the schedule string to show trigger info
                int ID = 0, cntr = 0;
                // Slot 0 is daily, slots 1 to 7 are Sunday to Saturday, and slot 8 onward are days
                // of the month. Zero slots are unused. A null schedule throws here and lands in
                // the outer catch, which leaves the field blank rather than "None".
                foreach (int t in schedule.triggers)
                {
                    // Daily backup
                    if (ID == 0 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[0], AppStrings.Scheduler_DailyAt);
                        cntr++;
                    }
                    // Backup on Sun
                    else if (ID == 1 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[1], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySun));
                        cntr++;
                    }
                    // Backup on Mon
                    else if (ID == 2 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[2], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayMon));
                        cntr++;
                    }
                    // Backup on Tue
                    else if (ID == 3 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[3], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayTue));
                        cntr++;
                    }
                    // Backup on Wed
                    else if (ID == 4 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[4], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayWed));
                        cntr++;
                    }
                    // Backup on Thu
                    else if (ID == 5 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[5], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayThu));
                        cntr++;
                    }
                    // Backup on Fri
                    else if (ID == 6 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[6], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DayFri));
                        cntr++;
                    }
                    // Backup on Sat
                    else if (ID == 7 && t != 0)
                    {
                        tbSchedule.Text += GetTriggerString(schedule.triggers[7], AppStrings.Scheduler_WeeklyAt.Replace("#", AppStrings.Scheduler_DaySat));
                        cntr++;
                    }
                    // Backup on Month 1 to 31 ID is 8 to 38
                    else if (ID > 7 && t != 0)
                    {
                        // Slot 8 is day 1, so slot 22 is shown as day 15.
                        tbSchedule.Text += GetTriggerString(schedule.triggers[ID], AppStrings.Scheduler_MonthlyAt.Replace("#", (ID - 7).ToString()));
                        cntr++;
                    }
                    // Max of 3 triggers for display field
                    if (cntr >= 3)
                    {
                        // Stops after three shown triggers, and later ones are left out with no
                        // marker.
                        break;
                    }
                    ID++;
                }
                // Check for no schedule triggers
                if (cntr == 0)
                {
                    // Replaces the text only when no trigger was appended.
                    tbSchedule.Text = "None";
                }
            }
            catch (Exception ex) { MainWindow.Instance.mAppLog.LogError("StatusSystem error=" + ex.Message); }
            #endregion
        }

        #region "Helper Methods"
        /// <summary>
        /// Get trigger time and date
        /// </summary>
        /// <param name="trigger">Time (mins after midnight) and date (day of month)</param>
        /// <param name="timeSelTitle">title to use</param>
        /// <returns>Schedule string for trigger</returns>
        private string GetTriggerString(int trigger, string timeSelTitle)
        {
            if (trigger != 0)
            {
                // A trigger packs the hour above bit 8 and the minutes in the low 8 bits, and hour
                // 24 is shown as midnight. For example 0x0E1E (3614) gives 14:30, shown in the
                // current culture's short time format such as "2:30 PM".
                int hours = ((trigger >> 8) != 24 ? Convert.ToInt16(trigger >> 8) : 0);
                int mins = Convert.ToInt16(trigger & 0xff);
                // Only the time part is used, and the first of the current month is just a valid
                // date to carry it. An hour above 24 or minutes above 59 make this constructor
                // throw, and the constructor's outer catch logs it.
                DateTime sdt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, hours, mins, 0);
                string stime = sdt.ToShortTimeString();
                return timeSelTitle + stime + "\r\n";
            }
            return string.Empty;
        }
        #endregion

        #region "Button Events"
        /// <summary>
        /// Create or remove the startup boot menu
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e"></param>
        private void BootClick(object sender, RoutedEventArgs e)
        {
            // Set busy symbol
            Mouse.OverrideCursor = Cursors.Wait;
            // The wait cursor set above is cleared only in MenuTimer_Tick, five seconds after
            // StartMenuCreated runs.
            string product = ((System.Reflection.AssemblyProductAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyProductAttribute), false)).Product;
            // Setup message struct
            PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
            // Set to create/remove menu
            mCreateMenu = btnBoot.Content.ToString() == "Create Boot Menu" ? true : false;
            // The button caption is the only record of the boot menu state, so this string must
            // match the captions set in the constructor and in MenuTimer_Tick. mCreateMenu keeps
            // the request for StartMenuCreated, which the service reply triggers later.
            if (mCreateMenu)
            {
                msg.id = PipeServer.MessageFlag.CreateStartupBootMenu;
                // Quoted so a product name with spaces stays one argument.
                msg.message = $"/DESC \"{product}\"";
                MainWindow.Instance.mAppLog.LogText("BootClick: SendMessage=CreateStartupBootMenu");
            }
            else
            {
                msg.id = PipeServer.MessageFlag.RemoveStartupBootMenu;
                // Removal names the menu by the plain product name, without the /DESC switch.
                msg.message = product;
                MainWindow.Instance.mAppLog.LogText("BootClick: SendMessage=RemoveStartupBootMenu");
            }
            MainWindow.Instance.mServicePipe.SendMessage(msg);
        }
        /// <summary>
        /// Call on completion of create/remove startup boot menu
        /// </summary>
        /// <param name="error"></param>
        public void StartMenuCreated(bool error)
        {
            // Startup
            gridMenu.Visibility = Visibility.Hidden;
            tbStatusMenu.Foreground = error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green);
            if (mCreateMenu)
            {
                tbStatusMenu.Text = error ? "Startup boot menu creation failed!" : "Startup boot menu created successfully!";
            }
            else
            {
                tbStatusMenu.Text = error ? "Startup boot menu removal failed!" : "Startup boot menu successfully removed!";
            }
            tbStatusMenu.Visibility = Visibility.Visible;
            // Check and set safe mode registry
            if (!error && mCreateMenu && mJob.IsBootSafeMode)
            {
                // Safe mode is requested only after a successful creation and only for jobs
                // flagged IsBootSafeMode.
                PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                msg.id = PipeServer.MessageFlag.ToggleSafeMode;
                msg.message += "/Y /MENU " + global::Shared.SkinSettingsAccess.ProductName;
                // Add the Shadow Name of the OS drive
                msg.message += " /TARGET " + mJob.TargetSignature;
                MainWindow.Instance.mServicePipe.SendMessage(msg);
                MainWindow.Instance.mAppLog.LogText("SendMessage=ToggleSafeMode");
            }
            // After a failure the boot menu keeps its old state, so the flag is flipped to match it.
            if (error)
            {
                mCreateMenu = !mCreateMenu;
            }
            // Set timer to remove message
            mStatusTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(5) };
            // The result text stays for five seconds before MenuTimer_Tick restores the menu row.
            mStatusTimer.Tick += MenuTimer_Tick;
            mStatusTimer.Start();
        }
        /// <summary>
        /// Menu status display timer
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e"></param>
        private void MenuTimer_Tick(object sender, EventArgs e)
        {
            //Startup
            tbStartupMenu.Text = mCreateMenu ? "YES" : "NO";
            btnBoot.Content = mCreateMenu ? "Remove Boot Menu" : "Create Boot Menu";
            // Startup
            gridMenu.Visibility = Visibility.Visible;
            tbStatusMenu.Visibility = Visibility.Hidden;
            // Stop timer &  restore mouse cursor
            mStatusTimer.Stop();
            // The timer is stopped so the tick runs only once.
            Mouse.OverrideCursor = null;
        }
        #endregion

        #region "Button Events"
        /// <summary>
        /// Check for open handles before Hide/Show
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e"></param>
        private void OfflineClick(object sender, RoutedEventArgs e)
        {
            // mOfflineDrive is static, so every StatusSystem instance shares it. True here means a
            // hide is requested.
            mOfflineDrive = btnOffline.Content.ToString() == "Hide";
            // Disable status display during save
            gridRansom.IsEnabled = false;
            // Showing the drive skips the open-handle check.
            if (!mOfflineDrive)
            {
                OpenHandlesCompleted(false, "");
            }
            else
            {
                // Get letters on device
                string letters = string.Empty;
                foreach (BackupUtilities.PartitionList.DevicePartition partition in new BackupUtilities.PartitionList(mDevice.DeviceSignature, MainWindow.Instance.mAppLog).GetDevicePartitions())
                {
                    // Keeps only non-maintenance partitions that have GPT attribute bit 0 clear
                    // and a drive letter from A to Z. Letters are joined with no separator, for
                    // example "EF".
                    if (!partition.isMaintenance && ((partition.gptAttributes & 0x1) != 0x1) && (partition.driveLetter >= 'A' && partition.driveLetter <= 'Z'))
                    {
                        letters += partition.driveLetter;
                    }
                }
                // Force to get letters from signature for FAT/ExFAT partition
                if (string.IsNullOrWhiteSpace(letters))
                {
                    // Falls back to the letters stored on the device when no partition qualified.
                    letters = mDevice.DeviceLetters;
                }
                if (string.IsNullOrWhiteSpace(letters))
                {
                    // With no letters there is nothing to check for open handles, so the hide goes
                    // ahead directly.
                    OpenHandlesCompleted(false, "");
                }
                else
                {
                    PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                    msg.id = PipeServer.MessageFlag.Partition;
                    // For example "/D EF /P RESTORE". The service replies through
                    // OpenHandlesCompleted.
                    msg.message = "/D " + letters + " /P RESTORE";
                    MainWindow.Instance.mServicePipe.SendMessage(msg);
                    MainWindow.Instance.mAppLog.LogText($"OfflineClick: SendMessage=CheckForOpenHandles -> {letters}");
                }
            }
        }
        /// <summary>
        /// Call on completion of hide/show with open handles for files
        /// </summary>
        /// <param name="isOpenHandles">True if files have open handles</param>
        /// <param name="output">Open handle file names</param>
        public void OpenHandlesCompleted(bool isOpenHandles, string output)
        {
            if (isOpenHandles)
            {
                string msg = BackupUtil.GetOpenHandleMessage(output);
                // Enable
                gridRansom.IsEnabled = true;
                // Ask for request to override
                bool? rc = new RestoreData.Dialogs.PopupDialog(global::Shared.SkinSettingsAccess.ProductName, msg, true, true).ShowDialog();
                // Only an explicit false cancels, and a dialog closed with a null result goes on
                // with the hide. Cancelling returns with the grid left enabled.
                if (rc == false)
                {
                    return;
                }
            }
            // Disable status display during
            gridRansom.IsEnabled = false;
            // Set busy symbol
            Mouse.OverrideCursor = Cursors.Wait;
            // Check skip protection drive switch
            mOfflineDrive = btnOffline.Content.ToString() == "Hide";
            // Disable status display during save
            gridRansom.IsEnabled = false;
            // mOfflineDrive is read again from the caption because this method is also entered
            // from the service reply, after OfflineClick has returned. "1" asks to hide the drive
            // and "0" to show it.
            string str = mOfflineDrive ? "1" : "0";
            // Setup message struct
            PipeServer.MessageStruct msgA = new PipeServer.MessageStruct();
            msgA.id = PipeServer.MessageFlag.SetTargetOffline;
            // For example "/L 1 /D " followed by the device signature. The outcome comes back
            // through OfflineCompleted.
            msgA.message = "/L " + str + " /D " + mDevice.DeviceSignature;
            MainWindow.Instance.mWaitingForTargetStatus = true;
            MainWindow.Instance.mServicePipe.SendMessage(msgA);
            MainWindow.Instance.mAppLog.LogText("OfflineClick: SendMessage=TargetStatus -> " + mDevice.AlternateId);
        }

        /// <summary>
        /// Call on completion of hide/show
        /// </summary>
        /// <param name="error"></param>
        public void OfflineCompleted(bool error)
        {
            // Notify load devices
            Mediator.NotifyColleagues("externalDeviceConnected", null);
            // Toggle state since there was an error
            if (error)
            {
                // After a failure the drive keeps its old state, so the flag is flipped to match
                // it. OfflineTimer_Tick sets the captions from this flag.
                mOfflineDrive = !mOfflineDrive;
            }
            // Ransom
            gridRansom.Visibility = Visibility.Hidden;
            tbStatusRansom.Foreground = error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green);
            if (mOfflineDrive)
            {
                tbStatusRansom.Text = error ? "Hide Shadow Drive failed!" : "Hide Shadow Drive succeeded!";
            }
            else
            {
                tbStatusRansom.Text = error ? "Show Shadow Drive failed!" : "Show Shadow Drive succeeded!";
            }
            tbStatusRansom.Visibility = Visibility.Visible;
            // Set timer to remove message
            mStatusTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(5) };
            mStatusTimer.Tick += OfflineTimer_Tick;
            mStatusTimer.Start();
        }
        /// <summary>
        /// Ransom timer display
        /// </summary>
        /// <param name="sender">Caller object</param>
        /// <param name="e"></param>
        private void OfflineTimer_Tick(object sender, EventArgs e)
        {
            // Stop timer
            mStatusTimer.Stop();
            // Load if show drive
            if (!mOfflineDrive)
            {
                // Showing the drive brings its letters back, so devices are reloaded first, then
                // jobs are loaded from those devices, then job items are mapped back to letters.
                // Each step reads the result of the one before.
                MainWindow.Instance.devices.LoadDevices(false, true, true);
                MainWindow.Instance.mJobs.LoadBackupJobs(MainWindow.Instance.devices);
                MainWindow.Instance.devices.ConvertJobItemsFromStringsToLetters();
                MainWindow.Instance.mAppLog.LogText("OfflineTimer_Tick: Re-loading backup jobs");
            }
            // OfflineClick compares this caption against "Hide" on the next click.
            tbOfflineStatus.Text = mOfflineDrive ? "Hidden" : "Visible";
            btnOffline.Content = mOfflineDrive ? "Show" : "Hide";
            imgRansom.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(mOfflineDrive ? "pack://application:,,,/AppImages;component/Images/Enable.png" : "pack://application:,,,/AppImages;component/Images/Disable.png", UriKind.Absolute));
            // Ransom
            gridRansom.Visibility = Visibility.Visible;
            tbStatusRansom.Visibility = Visibility.Hidden;
            // Restore mouse cursor
            Mouse.OverrideCursor = null;
            // Re-enable display of status
            gridRansom.IsEnabled = true;
        }

        #endregion
    }
}
