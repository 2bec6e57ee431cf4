/*
 * Shows the system VHD job's details and lets the user hide or show the drive that hosts the VHDs.
 * The constructor fills the labels from VhdRepository and from the host device found through the
 * job's VhdHost signature. A click runs OfflineClick, which may send a CheckForOpenHandles message
 * over the service pipe, and then OpenHandlesCompleted, which sends a TargetStatus request.
 * OfflineCompleted reports the result and starts a five-second timer, and OfflineTimer_Tick then
 * restores the controls. The static mOfflineDrive flag carries the requested direction through
 * these steps.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using BackupUtilities;
using Shared;

using RestoreData.DataAccess;
using RestoreData.Dialogs;
using RestoreData.TreeBrowser.Controllers;
using RestoreData.Model;
using BackupSettings.Model;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusVhdJob.xaml
    /// </summary>
    public partial class StatusVhdJob : UserControl
    {
        /// <summary>
        /// Created anew on each OfflineCompleted call and stopped after its first tick, so it acts
        /// as a one-shot delay.
        /// </summary>
        DispatcherTimer mStatusTimer = null;
        private Devices mHostDevice;
        /// <summary>
        /// Static, so every instance shares it; true means the host drive is being or has been
        /// hidden.
        /// </summary>
        static bool mOfflineDrive = true;
        bool status = false;

        public StatusVhdJob(string jobName)
        {
            InitializeComponent();
            tbJobName.Text = jobName;
            tbVhdCount.Text = VhdRepository.Instance.VhdCount.ToString();
            tbVhdCapacity.Text = VhdRepository.Instance.AllVhdCapacity.ToFileSize(1);
            try
            {
                int vhdJobIndex = BackupJobRepository.Instance.mSystemVhdJobIndex;

                // Finds the host device by the VHD job's VhdHost signature; if the lookup throws,
                // the catch shows fallback values and mHostDevice stays unset.
                mHostDevice = MainWindow.Instance.devices.mDeviceSigLookup[BackupJobRepository.Instance.mJobs[vhdJobIndex].VhdHost];
                tbVhdHost.Text = mHostDevice.DeviceModel;
                tbHostCap.Text = mHostDevice.DeviceCapacityStr;
                tbConnected.Text = mHostDevice.IsDeviceConnected ? " (Connected)" : " (Disconnected)";
                tbConnected.Foreground = (mHostDevice.IsDeviceConnected ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Maroon));
                gridRansom.IsEnabled = mHostDevice.IsDeviceConnected;
                // The button shows the action opposite to the current state: a protected drive
                // offers "Show".
                btnOffline.Content = (mHostDevice.IsDeviceProtected ? "Show" : "Hide");
                tbOfflineStatus.Text = (mHostDevice.IsDeviceProtected ? "Hidden" : "Visible");
                imgRansom.Source = new BitmapImage(new Uri(mHostDevice.IsDeviceProtected ? "pack://application:,,,/AppImages;component/Images/Enable.png" :
                                                                                           "pack://application:,,,/AppImages;component/Images/Disable.png",
                                                                                           UriKind.Absolute));
            }
            catch (Exception e)
            {
                btnOffline.Content = "Show";
                tbOfflineStatus.Text = "Hidden";
                tbVhdHost.Text = "Unknown";
                gridRansom.IsEnabled = false;
                tbConnected.Text = "Disconnected";
                tbConnected.Foreground = new SolidColorBrush(Colors.Maroon);
                MainWindow.Instance.mAppLog.LogError("RestoreData.TreeBrowser.Views.StatusVhdJob: Exception error=" + e.Message);
            }
            _ = BackupJobRepository.Instance.mJobs[BackupJobRepository.Instance.mSystemVhdJobIndex];
        }

        public void OfflineClick(object sender, RoutedEventArgs e)
        {
            // A "Hide" caption means the drive is visible and is about to be hidden.
            mOfflineDrive = (btnOffline.Content.ToString() == "Hide");
            // make sure no VHD's are attached!
            if (mOfflineDrive)
            {
                // Hiding is refused while any VHD backup is attached; showing skips this check.
                foreach (Vhds vhdal in VhdRepository.Instance.GetVhdBackups())
                {
                    if (vhdal.IsVhdAttached)
                    {
                        new PopupDialog(SkinSettingsAccess.ProductName, "Please make sure there are no VHDs attached.",
                                        false, false).ShowDialog();
                        return;
                    }
                }
            }
            // Disabled until the round trip ends, either by OfflineTimer_Tick or by a cancelled
            // open-handle prompt.
            gridRansom.IsEnabled = false;
            // DeviceLetters may hold spaces between letters, for example "E F" becomes "EF" for
            // the /D argument.
            string hostLetters = mHostDevice.DeviceLetters.Replace(" ", "");
            if (mOfflineDrive && !string.IsNullOrWhiteSpace(hostLetters))
            {
                PipeServer.MessageStruct mg = new PipeServer.MessageStruct
                {
                    id = PipeServer.MessageFlag.CheckForOpenHandles,
                    message = "/D " + hostLetters + " /P RESTORE"
                };
                MainWindow.Instance.mServicePipe.SendMessage(mg);                
                MainWindow.Instance.mAppLog.LogText("OfflineClick: SendMessage=CheckForOpenHandles -> " + hostLetters);
            }
            else
            {
                // Showing the drive, or a host with no letters, needs no handle check and goes
                // straight to the status request.
                OpenHandlesCompleted(false, "");
            }
        }

        /// <summary>
        /// Sends the hide or show request; a true isOpenHandles first warns the user with the
        /// open-handle text and lets them cancel.
        /// </summary>
        public void OpenHandlesCompleted(bool isOpenHandles, string output)
        {
            if (isOpenHandles)
            {
                var message = BackupUtil.GetOpenHandleMessage(output);

                // Re-enabled so the controls are usable again if the user cancels below.
                gridRansom.IsEnabled = true;

                var dlg = new PopupDialog(SkinSettingsAccess.ProductName, message, true, true);
                // user cancelled out of locked drive error                
                if (dlg.ShowDialog() == false)
                    return;
            }
                gridRansom.IsEnabled = false;
                // The wait cursor stays until OfflineTimer_Tick clears it.
                Mouse.OverrideCursor = Cursors.Wait;
                mOfflineDrive = (btnOffline.Content.ToString() == "Hide");
            gridRansom.IsEnabled = false;
            // Builds "/L 1 /D <signature>" to hide or "/L 0 /D <signature>" to show.
            string taking_offline = mOfflineDrive ? "1" : "0";
            PipeServer.MessageStruct msg = new PipeServer.MessageStruct
            {
                id = PipeServer.MessageFlag.TargetStatus,
                message = "/L " + taking_offline + " /D " + mHostDevice.DeviceSignature
            };
            // Set before sending so the main window knows a TargetStatus reply is pending.
            MainWindow.Instance.mWaitingForTargetStatus = true;
            MainWindow.Instance.mServicePipe.SendMessage(msg);
            MainWindow.Instance.mAppLog.LogText("OfflineClick: SendMessage=TargetStatus -> " + mHostDevice.AlternateId);
        }

        public void OfflineCompleted(bool error)
        {
            Mediator.NotifyColleagues("externalDeviceConnected", null);
            if (error)
                mOfflineDrive = !mOfflineDrive;
            // Hides the controls while the result message shows for five seconds.
            gridRansom.Visibility = Visibility.Hidden;
            tbStatus.Foreground = (error ? new SolidColorBrush(Colors.Maroon) : new SolidColorBrush(Colors.Green));
            if (mOfflineDrive)
                tbStatus.Text = (error ? "Hide Shadow Drive failed!" : "Hide Shadow Drive succeeded!");
            else
                tbStatus.Text = (error ? "Show Shadow Drive failed!" : "Show Shadow Drive succeeded!");
            tbStatus.Visibility = Visibility.Visible;
            mStatusTimer = new DispatcherTimer();
            mStatusTimer.Interval = TimeSpan.FromSeconds(5);
            mStatusTimer.Tick += new EventHandler(OfflineTimer_Tick);
            mStatusTimer.Start();
        }

        private void OfflineTimer_Tick(object sender, EventArgs e)
        {
            // Relabels from the final flag, so after a failed hide the drive still reads "Visible"
            // and the button "Hide".
            tbOfflineStatus.Text = (mOfflineDrive ? "Hidden" : "Visible");
            btnOffline.Content = (mOfflineDrive ? "Show" : "Hide");
            gridRansom.Visibility = Visibility.Visible;
            tbStatus.Visibility = Visibility.Hidden;
            mStatusTimer.Stop();
            imgRansom.Source = new BitmapImage(new Uri(mOfflineDrive ? "pack://application:,,,/AppImages;component/Images/Enable.png" :
                                                                       "pack://application:,,,/AppImages;component/Images/Disable.png",
                                                                       UriKind.Absolute));
            Mouse.OverrideCursor = null;
            gridRansom.IsEnabled = true;
        }
    }
}
