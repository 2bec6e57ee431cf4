/*
 * Tracks the backup service's state for a WPF tray monitor and turns it into a status value, a
 * status colour and a menu layout on the main window. BackupInProgressThreadStart opens the
 * service pipe, subscribes MessageReceived to it, makes CheckBackupStatus the status delegate of
 * the timer class and starts a 5 s timer, then runs one status pass directly. Pipe messages set
 * BackupStatus and related fields on the UI thread. Each CheckBackupStatus pass, also on the UI
 * thread, reads those fields, reconnects the pipe when the service is lost, rearranges menus,
 * starts or stops the icon-flash timer and reports colour changes through mMainStatusCallback. The
 * backing fields of the bound properties are static, so all instances share them, while
 * PropertyChanged is raised only on the instance whose setter ran.
 */
using BackupOptions;
using BackupUtilities;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace BackupMonitor
{
    /// <summary>
    /// Used as a binding source: the VersionMismatch handler sets mTaskBar.DataContext to this
    /// instance, so tray bindings follow the properties raised through PropertyChanged. mTaskBar
    /// and mMainStatusCallback are never assigned here and must be set by the owner before messages
    /// or status passes use them.
    /// </summary>
    public class BackupInProgressMonitor : INotifyPropertyChanged
    {
        /// <summary>
        /// Four days in milliseconds: 4 × 24 × 60 × 60 × 1000 = 345,600,000, which fits in an int.
        /// </summary>
        public static readonly int UPDATE_TIMEOUT = 4 * 24 * 60 * 60 * 1000 ;
        /// <summary>
        /// Receives the brush for the main status colour. CheckBackupStatus calls it only when the
        /// newly chosen colour differs from the last one recorded.
        /// </summary>
        public delegate void MainStatusDelegate(SolidColorBrush color);
        public TaskbarIcon mTaskBar;
        /// <summary>
        /// Fires every 5000 ms once BackupInProgressThreadStart has run. The ToggleSafeModeDone
        /// handler reaches it through MainWindow.mBackupMonitor to enable it again.
        /// </summary>
        public Timer mStatusTimer;

        /// <summary>
        /// The system metric read in CheckBackupStatus is cast straight to this enum, so 0 maps to
        /// Normal and any other value counts as safe mode. NotChecked is only the value held before
        /// that read.
        /// </summary>
        [Flags]
        public enum SafeModeStatus
        {
            NotChecked = -1,
            Normal = 0,
            SafeMode = 0x0001,
            SafeModeNet = 0x0002,
        }

        public BackupInProgressMonitor()
        {
        }

        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// Shared by every instance. The reconnect task disposes it and assigns a new client, so
        /// code must read this field each time rather than keep an earlier reference.
        /// </summary>
        public static PipeClient mServicePipe = null;
        /// <summary>
        /// Null until an IsBootingBiosBootMenuDone reply arrives, then true only when the reply's
        /// first character parses to 1.
        /// </summary>
        public bool? mBootingBiosMenu = null;
        /// <summary>
        /// Non-null exactly while the 500 ms icon flash runs. Both stop paths dispose it and set it
        /// back to null, so a later BackupInProgress state can create a fresh one.
        /// </summary>
        public static Timer mFlashTimer = null;
        public static bool mUpdateNeeded = false;
        /// <summary>
        /// Counts the status passes left to show the update notice while the menu is open. It is
        /// reloaded to 3 on each pass where the menu is closed and the original drive is booted.
        /// </summary>
        public static int mUpdateDisplayCount = 0;
        /// <summary>
        /// Created once, after the boot check finds the original drive, and polled every 30 s.
        /// </summary>
        public static Timer mUpdateTimer = null;
        /// <summary>
        /// The starting status depends on a config flag, and it is not InitialState, so the first
        /// pass does not match mPreviousState below.
        /// </summary>
        public static BackupStatus _BackupStatus = BackupConfig.Instance.ConfigSecureBootSoftware ? BackupStatus.UnknownState : BackupStatus.NotConnected;
        public static bool _BootingBackupDrive = false;
        /// <summary>
        /// Null until the boot check reads the safe mode metric.
        /// </summary>
        public static bool? _SafeModeSet = null;
        public static string _SafeModeMenuText = string.Empty;
        public static string _DeviceMessage = string.Empty;
        /// <summary>
        /// One-shot latch for the boot check block in CheckBackupStatus. It stays false until that
        /// block finishes without an exception or early return.
        /// </summary>
        private bool mIsUsbBootChecked = false;
        /// <summary>
        /// Tri-state: null when the ransomware check was skipped because a settings or scheduler
        /// process is running.
        /// </summary>
        private bool? mIsRansomwareProt = null;
        public SafeModeStatus mSafeModeBooted = SafeModeStatus.NotChecked;
        /// <summary>
        /// Compared with BackupStatus to decide whether the flash-timer and colour block must run.
        /// The finally of that block updates it on every run, even after an exception.
        /// </summary>
        private BackupStatus mPreviousState = BackupStatus.InitialState;
        private System.Windows.Media.Color mPreviousColor = System.Windows.Media.Colors.Transparent;
        /// <summary>
        /// Starting both colours as Transparent makes the first real colour differ from the
        /// previous one, so it gets sent.
        /// </summary>
        private System.Windows.Media.Color mCurrentColor = System.Windows.Media.Colors.Transparent;
        public MainStatusDelegate mMainStatusCallback = null;
        private bool _BackupJobsExist = false;
        /// <summary>
        /// True while a helper process runs or a ransomware message arrived. It forces the state
        /// block to run even without a status change, and it selects the disabled menu layouts.
        /// </summary>
        private bool reset = false;
        /// <summary>
        /// Counts boot-check attempts; it only grows while the check is still pending and the pipe
        /// is connected.
        /// </summary>
        private int retry = 0;
        /// <summary>
        /// Written by the reconnect task on a worker thread and read on the UI thread, hence
        /// volatile.
        /// </summary>
        private volatile bool mReconnecting = false;

        public BackupStatus BackupStatus
        {
            get
            {
                return _BackupStatus;
            }
            set
            {
                if (_BackupStatus == value)
                    return;

                // Only values up to BackupDriveBooted and the three drive/update states are
                // stored, and other values are ignored. PropertyChanged is still raised for them.
                if (value <= BackupStatus.BackupDriveBooted || value == BackupStatus.DriveRemoved || value == BackupStatus.DriveNotFound || value == BackupStatus.UpdateRequested)
                    _BackupStatus = value;

                OnPropertyChanged(nameof(BackupStatus));
            }
        }

        public bool BootingBackupDrive
        {
            get
            {
                return _BootingBackupDrive;
            }
            set
            {
                if (_BootingBackupDrive == value)
                    return;

                _BootingBackupDrive = value;

                OnPropertyChanged(nameof(BootingBackupDrive));
            }
        }

        /// <summary>
        /// Unlike the other setters, this one has no equality check, so every assignment raises
        /// PropertyChanged.
        /// </summary>
        public bool BackupJobsExist
        {
            get
            {
                return _BackupJobsExist;
            }
            set
            {
                _BackupJobsExist = value;
                OnPropertyChanged(nameof(BackupJobsExist));
            }
        }

        public bool? SafeModeSet
        {
            get
            {
                return _SafeModeSet;
            }
            // This setter raises no event of its own. The menu text change raises one, so
            // listeners see safe mode only through SafeModeMenuText. Both null and false give
            // "Enable Safe Mode".
            set
            {
                if (_SafeModeSet == value)
                    return;

                _SafeModeSet = value;
                SafeModeMenuText = _SafeModeSet == true ? "Disable Safe Mode" : "Enable Safe Mode";
            }
        }

        public string SafeModeMenuText
        {
            get
            {
                return _SafeModeMenuText;
            }
            set
            {
                if (_SafeModeMenuText == value)
                    return;

                _SafeModeMenuText = value;
                OnPropertyChanged(nameof(SafeModeMenuText));
            }
        }

        public string DeviceMessage
        {
            get
            {
                return _DeviceMessage;
            }
            set
            {
                if (_DeviceMessage == value)
                    return;

                _DeviceMessage = value;
                OnPropertyChanged(nameof(DeviceMessage));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ChangeBackupMenuItem(bool isBackupItems)
        {
            this.BackupJobsExist = isBackupItems;
        }

        /// <summary>
        /// Always returns 0. Any exception during setup is logged and swallowed, which leaves the
        /// timer unstarted if the failure comes before it.
        /// </summary>
        public int BackupInProgressThreadStart()
        {
            try
            {
                mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.MonitorLog);
                mServicePipe.MessageFromServer += MessageReceived;

                if (mBackupConfig.ConfigBootingRestoredDrive)
                {
                    // The flag is cleared before the dialog, so the TPM prompt appears once even
                    // if the user declines or a later step throws.
                    mBackupConfig.ConfigBootingRestoredDrive = false;

                    PopupDialog popupDialog = new PopupDialog(Shared.SkinSettingsAccess.ProductName, "You're now running from your restored drive.\r\n\r\nDo you want to re-apply your BitLocker TPM so you will\r\nno longer be prompted for your password at startup?", true);

                    if (popupDialog.ShowDialog() == true)
                    {
                        PipeServer.MessageStruct messageOut = new PipeServer.MessageStruct();
                        messageOut.id = PipeServer.MessageFlag.EncryptEnableTpm;

                        mServicePipe.SendMessage(messageOut);
                        MainWindow.Inst.mMonitorLog.LogText("BackupInProgressThreadStart: SendMessage=EncryptEnableTpm");
                    }
                }

                // Runs the timer class's static callback once directly, with null sender and args,
                // before its delegate is set to CheckBackupStatus. After that the 5 s timer takes
                // over.
                BackupProgressMonitorTimer.BackupStatusCallback(null, null);
                BackupProgressMonitorTimer.mBackupStatusCallback = new BackupProgressMonitorTimer.BackupStatusDelegate(CheckBackupStatus);

                // System.Timers.Timer raises Elapsed on thread-pool threads. That is why
                // CheckBackupStatus marshals its whole pass onto the WPF dispatcher.
                mStatusTimer = new Timer(5000);
                mStatusTimer.Elapsed += new ElapsedEventHandler(BackupProgressMonitorTimer.BackupStatusCallback);
                mStatusTimer.Enabled = true;

                // An immediate pass so the first status does not wait a full 5 s interval.
                CheckBackupStatus();
            }
            catch (Exception ex)
            {
                MainWindow.Inst.mMonitorLog.LogError("BackupInProgressThreadStart: Exception=" + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// One status pass, run from the timer and once at startup. In order it: checks processes,
        /// performs the one-time boot check, reconnects the pipe if needed, lays out the menus,
        /// runs the flash and colour block on change, and finally reverts transient statuses to
        /// ConnectedToServer.
        /// </summary>
        private void CheckBackupStatus()
        {
            try
            {
                // Dispatcher.Invoke is synchronous: the calling timer thread waits while the whole
                // pass runs on the UI thread, so menu controls can be touched directly.
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(delegate ()
                {
                    try
                    {
                        // Recomputed every pass. Only a running BackupSettings, ScheduleLauncher
                        // or RestoreData process sets it here, though later branches and
                        // ransomware messages can also set it.
                        reset = false;

                        // If the server process is gone, the status is forced to NotConnected and
                        // the pipe is marked disconnected. That state triggers the reconnect block
                        // further down.
                        if (!BackupUtil.IsProcessRunning(@"BackupServer"))
                        {
                            BackupStatus = BackupStatus.NotConnected;
                            mServicePipe.Connected = false;
                        }
                        if (BackupUtil.IsProcessRunning(@"BackupSettings") || BackupUtil.IsProcessRunning(@"ScheduleLauncher") || BackupUtil.IsProcessRunning(@"RestoreData"))
                        {
                            reset = true;
                        }

                        // The boot check runs only once a connection exists, and only until the
                        // latch at its end is set.
                        if (!mIsUsbBootChecked && mServicePipe != null && mServicePipe.Connected == true)
                        {
                            // Built on every attempt before the retry test, so early-return passes
                            // still enumerate devices.
                            DeviceList deviceList = new DeviceList(MainWindow.Inst.mMonitorStartup, false, MainWindow.Inst.mMonitorLog);

                            retry += 1;
                            mSafeModeBooted = (SafeModeStatus)NativeMethods.GetSystemMetrics(67);
                            SafeModeSet = mSafeModeBooted != SafeModeStatus.Normal;

                            // In safe mode without a backup-drive boot, passes 1 and 2 return from
                            // the whole dispatcher delegate. They skip reconnection, menus and
                            // colour for that pass. The third attempt proceeds and sets the latch.
                            if (mBackupConfig.IsBackupDriveBooted == false && SafeModeSet == true && retry <= 2)
                            { 
                                return;
                            }

                            BootingBackupDrive = mBackupConfig.IsBackupDriveBooted;

                            if (BootingBackupDrive)
                            {
                                // All of the startup timing and the MessageWindow launch are
                                // skipped while debugging is active or in safe mode. The BIOS menu
                                // request below is still sent.
                                if (!Logging.IsDebuggingActive)
                                {
                                    if (SafeModeSet == false)
                                    {

                                        if (MainWindow.Inst.mMonitorStartup)
                                        {
                                            var proc = Process.Start(new ProcessStartInfo
                                                                     {
                                                                         FileName = "cmd.exe",
                                                                         Arguments = "/c systeminfo | find /i \"Boot Time\"",
                                                                         CreateNoWindow = true,
                                                                         WindowStyle = ProcessWindowStyle.Hidden,
                                                                         UseShellExecute = false,
                                                                         RedirectStandardOutput = true
                                                                     });
                                            // Each output line is parsed as text after its first
                                            // colon, with spaces removed, using the current
                                            // culture. A format that is not recognised throws, and
                                            // the outer catch leaves the latch unset.
                                            while (!proc.StandardOutput.EndOfStream)
                                            {
                                                string bootTime = proc.StandardOutput.ReadLine();
                                                DateTime startTime = Convert.ToDateTime(bootTime.Substring(bootTime.IndexOf(@":") + 1).Replace(" ", string.Empty));
                                                // A boot time later than now is moved back one hour
                                                // before the elapsed time is computed.
                                                if (startTime > DateTime.Now)
                                                    startTime = startTime.Subtract(new TimeSpan(1, 0, 0));
                                                var elapsedTime = new TimeSpan(DateTime.Now.Subtract(startTime).Ticks);
                                                // Keeps only the Minutes and Seconds components. An
                                                // elapsed 1 h 2 min 5 s is stored as "2-5", so hours
                                                // and days are dropped.
                                                BackupConfig.Instance.ConfigStartupBootTime = string.Format(@"{0}-{1}", elapsedTime.Minutes, elapsedTime.Seconds);
                                            }
                                        }

                                        if (BackupConfig.Instance.ShowBootingFromBackupDriveMsg)
                                        {
                                            Process process = new Process();
                                            process.StartInfo.FileName = Logging.GetAppPath(false) + @"\MessageWindow.exe";
                                            process.StartInfo.Arguments = @"/TrialBoot";
                                            process.Start();
                                        }
                                    }
                                }
                                // The reply arrives later as IsBootingBiosBootMenuDone in
                                // MessageReceived, which sets mBootingBiosMenu.
                                PipeServer.MessageStruct messageOut = new PipeServer.MessageStruct();
                                messageOut.id = PipeServer.MessageFlag.IsBootingBiosBootMenu;
                                messageOut.message = @"/MENU " + Shared.SkinSettingsAccess.ProductName;

                                mServicePipe.SendMessage(messageOut);
                                MainWindow.Inst.mMonitorLog.LogText(@"CheckBackupStatus: SendMessage=IsBootingBiosBootMenu");

                                try
                                {
                                    // A VHD system backup job takes priority over the physical
                                    // device type. A removable device is checked before an SD
                                    // device, and a device that is neither leaves the status
                                    // unchanged.
                                    if (mBackupConfig.mSysVhdJobGuid != Guid.Empty && mBackupConfig[mBackupConfig.mSysVhdJobGuid].Schedule.IsVhdSystemBackup)
                                    {
                                        BackupStatus = BackupStatus.Ready;
                                    }
                                    else if (deviceList.mBackupDevice != null)
                                    {
                                        if (deviceList.mBackupDevice.IsRemovableMedia)
                                        {
                                            BackupStatus = BackupStatus.UsbDeviceConnected;
                                        }
                                        else if (deviceList.mBackupDevice.IsSdDevice)
                                        {
                                            BackupStatus = BackupStatus.SdDeviceConnected;
                                        }
                                    }
                                }
                                catch(Exception ex)
                                {
                                    MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Detection backup drive section exception=" + ex.Message);
                                }

                                // Relies on the enum's numeric order: any value below
                                // BackupDriveBooted is replaced, while values at or above it are
                                // kept.
                                if (BackupStatus < BackupStatus.BackupDriveBooted)
                                {
                                    BackupStatus = BackupStatus.BackupDriveBooted;
                                }

                                // These are the backup-drive window dimensions. mWinTop is set to
                                // the work-area height minus 375, so the window's bottom edge sits
                                // on the bottom of the work area.
                                MainWindow.Inst.tbRestore.Text = Resources.MonStrings.Menu_LaunchRestore;
                                MainWindow.Inst.SizeToContent = SizeToContent.Width;
                                MainWindow.Inst.mWinHeight = 375;
                                MainWindow.Inst.Height = MainWindow.Inst.mWinHeight;
                                MainWindow.Inst.gridMain.Height = 300;
                                MainWindow.Inst.bdrMain2.Height = 367;
                                MainWindow.Inst.bdrMain3.Height = 288;
                                MainWindow.Inst.mWinTop = SystemParameters.WorkArea.Height - MainWindow.Inst.Height;

                                MainWindow.Inst.mMonitorLog.LogText(@"CheckBackupStatus: Boot status=Booting Backup Drive");
                            }
                            else
                            {
                                MainWindow.Inst.mMonitorLog.LogText(@"CheckBackupStatus: Boot status=Booting Original Drive");

                                // AutoReset keeps the 30 s update check repeating. This only
                                // happens when the original drive is booted.
                                mUpdateTimer = new Timer(30000);
                                mUpdateTimer.Elapsed += new ElapsedEventHandler(CheckForUpdatesTimer.CheckForUpdatesCallback);
                                mUpdateTimer.Enabled = true;
                                mUpdateTimer.AutoReset = true;
                            }

                            // Not reached after the safe-mode early return or an exception above,
                            // so the check repeats on later passes.
                            mIsUsbBootChecked = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: BootingBackupDrive section exception=" + ex.Message);
                    }

                    // Reconnection runs on a worker thread so the dispatcher is not held: up to 5 s
                    // first, then 500 ms before each of two Connect attempts, plus 250 ms on
                    // success. mReconnecting makes later ticks skip this block until it is done;
                    // the status timer is left running, so a pause set meanwhile is not undone.
                    if (BackupStatus == BackupStatus.NotConnected && !mReconnecting)
                    {
                        // Set on the UI thread before the task starts, so a timer tick arriving
                        // during the sleeps sees it and skips this block.
                        mReconnecting = true;

                        Task.Run(() =>
                        {
                        try
                        {
                            // The 5 s wait gives a pipe marked disconnected time to recover before
                            // it is torn down.
                            if (mServicePipe != null && mServicePipe.Connected == false)
                            {
                                Thread.Sleep(5000);
                            }

                            if (mServicePipe != null && mServicePipe.Connected == true)
                            {
                                BackupStatus = BackupStatus.ConnectedToServer;
                            }
                            else
                            {
                                int tries = 2;

                                if (mServicePipe != null)
                                {
                                    try
                                    {
                                        // The reader thread is aborted and joined before Dispose,
                                        // so the old client's reader is finished before the client
                                        // is disposed and the field cleared.
                                        if (mServicePipe.mReadThread != null)
                                        {
                                            mServicePipe.mReadThread.Abort();
                                            mServicePipe.mReadThread.Join();
                                        }

                                        mServicePipe.Dispose();
                                        mServicePipe = null;
                                    }
                                    catch (Exception ex)
                                    {
                                        MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Thread abort exception=" + ex.Message);
                                    }
                                }

                                // The replacement client subscribes MessageReceived again; the
                                // disposed one is no longer referenced here.
                                mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.MonitorLog);
                                mServicePipe.MessageFromServer += MessageReceived;

                                // With tries = 2 there are at most two Connect calls. The first
                                // failure leaves 1 try, the second leaves 0 and the loop ends, and
                                // the status stays NotConnected for a later pass to retry.
                                while (mServicePipe != null && mServicePipe.Connected == false && tries > 0)
                                {
                                    Thread.Sleep(500);
                                    mServicePipe.Connect();

                                    if (mServicePipe.Connected == true)
                                    {
                                        Thread.Sleep(250);
                                        MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Re-connection succeeded.");
                                        break;
                                    }
                                    --tries;
                                }

                                // This setter call runs on the worker thread, so PropertyChanged
                                // for this change is raised there.
                                if (mServicePipe != null && mServicePipe.Connected == true)
                                {
                                    BackupStatus = BackupStatus.ConnectedToServer;
                                    MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Service re-connection succeeded");
                                }
                                else
                                {
                                    MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Service connection failed");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: NoServerResponse section exception=" + ex.Message);
                        }
                        // Cleared after the catch, so an exception inside the task does not stop
                        // later passes from reconnecting.
                        mReconnecting = false;
                        });
                    }

                    if (BootingBackupDrive)
                    {

                        // menuEditBackup being visible marks the first layout pass on a
                        // backup-drive boot. This branch collapses it, so every later pass goes to
                        // the reset or enable branches below.
                        if (MainWindow.Inst.menuEditBackup.Visibility == Visibility.Visible)
                        {
                            MainWindow.Inst.menuStartBackup.IsEnabled = true;
                            MainWindow.Inst.menuLaunchScan.IsEnabled = true;
                            MainWindow.Inst.menuToggleSafeMode.IsEnabled = true;
                            MainWindow.Inst.menuStartBackup.Opacity = 1;
                            MainWindow.Inst.menuLaunchScan.Opacity = 1;
                            MainWindow.Inst.menuToggleSafeMode.Opacity = 1;
                            MainWindow.Inst.menuLaunchScan.Visibility = Visibility.Visible;
                            MainWindow.Inst.menuToggleSafeMode.Visibility = Visibility.Visible;
                            // Start Backup stays hidden in safe mode, while scan and the safe mode
                            // toggle remain available.
                            MainWindow.Inst.menuStartBackup.Visibility = SafeModeSet == true ? Visibility.Collapsed : Visibility.Visible;
                            MainWindow.Inst.menuEditBackup.Visibility = Visibility.Collapsed;
                            MainWindow.Inst.menuRestoreData.Visibility = Visibility.Collapsed;
                            MainWindow.Inst.menuBackupHistory.Visibility = Visibility.Collapsed;
                            MainWindow.Inst.menuBackupOptions.Visibility = Visibility.Collapsed;
                            MainWindow.Inst.menuHelp.Visibility = Visibility.Collapsed;
                            MainWindow.Inst.lvItems.Margin = new Thickness(20, 8, 20, 0);
                            
                            // Safe mode shrinks the window and its panels by the same 39 units
                            // (375→336, 300→261, 367→328, 288→249). mWinTop moves down 39 so the
                            // bottom edge stays in place.
                            if (SafeModeSet == true)
                            {
                                MainWindow.Inst.mWinHeight = 336;
                                MainWindow.Inst.Height = MainWindow.Inst.mWinHeight;
                                MainWindow.Inst.gridMain.Height = 261;
                                MainWindow.Inst.bdrMain2.Height = 328;
                                MainWindow.Inst.bdrMain3.Height = 249;
                                MainWindow.Inst.mWinTop += 39;
                            }
                        }
                        else if (reset)
                        {
                            // Backup-drive menu items are greyed to 0.6 opacity while a helper
                            // process runs or a ransomware message set reset.
                            MainWindow.Inst.menuStartBackup.IsEnabled = false;
                            MainWindow.Inst.menuStartBackup.Opacity = 0.6;
                            MainWindow.Inst.menuLaunchScan.IsEnabled = false;
                            MainWindow.Inst.menuLaunchScan.Opacity = 0.6;
                            MainWindow.Inst.menuToggleSafeMode.IsEnabled = false;
                            MainWindow.Inst.menuToggleSafeMode.Opacity = 0.6;
                        }
                        else
                        {
                            MainWindow.Inst.menuStartBackup.IsEnabled = true;
                            MainWindow.Inst.menuStartBackup.Opacity = 1;
                            MainWindow.Inst.menuLaunchScan.IsEnabled = true;
                            MainWindow.Inst.menuLaunchScan.Opacity = 1;
                            MainWindow.Inst.menuToggleSafeMode.IsEnabled = true;
                            MainWindow.Inst.menuToggleSafeMode.Opacity = 1;
                        }
                    }
                    else if (MainWindow.Inst.mMenuOpen)
                    {
                        // The ransomware toggle is only managed for the executive software
                        // configuration, and only while the menu is open on the original drive.
                        if (BackupConfig.Instance.ConfigExecutiveSoftware)
                        {
                            if (BackupStatus != BackupStatus.NotConnected)
                            {
                                bool isRansomwareJob = false;

                                // Skipped while settings or the scheduler run. In that case the
                                // toggle is hidden and mIsRansomwareProt returns to null.
                                if (!BackupUtil.IsProcessRunning(@"BackupSettings") && !BackupUtil.IsProcessRunning(@"ScheduleLauncher"))
                                {
                                    try
                                    {
                                        DeviceList deviceList = new DeviceList(false, false, MainWindow.Inst.mMonitorLog);
                                        DeviceList.BackupDevice backupDevice = null;

                                        // Jobs are re-read from storage on every pass where the
                                        // menu is open.
                                        mBackupConfig.ReadBackupJobs(false);
                                        foreach (BackupConfig.JobData job in mBackupConfig.GetBackupJobs())
                                        {
                                            bool isSysVhd = job.Schedule.IsVhdSystemBackup;

                                            // The first system VHD job with a host also sets the
                                            // device list's VHD host, if none is set yet.
                                            if (isSysVhd && deviceList.mVhdHost == null && job.VhdHost != null)
                                            {
                                                deviceList.mVhdHost = deviceList[job.VhdHost];
                                            }

                                            // System VHD jobs are matched by their VHD host; every
                                            // other job is matched by its target signature.
                                            backupDevice = (isSysVhd) ? deviceList[job.VhdHost] : deviceList[job.targetSigniture];

                                            // The loop stops at the first ransomware-protection
                                            // job whose device is connected.
                                            if (job.Schedule.IsRansomwareProtection && backupDevice?.IsDeviceConnected == true)
                                            {
                                                isRansomwareJob = true;
                                                break;
                                            }
                                        }

                                        // After the loop, backupDevice belongs to the matched job
                                        // if the loop broke, otherwise to the last job looked up,
                                        // and is null when there are no jobs. A disableDevice of 1
                                        // on it turns the toggle on.
                                        bool isEnabled = backupDevice?.disableDevice == 1;

                                        // The toggle panel shows when a connected ransomware job
                                        // exists or the toggle is on.
                                        MainWindow.Inst.stackRansomware.Visibility = isRansomwareJob || isEnabled ? Visibility.Visible : Visibility.Collapsed;

                                        if (isRansomwareJob != mIsRansomwareProt)
                                        {
                                            mIsRansomwareProt = isRansomwareJob;
                                        }

                                        // The handlers are detached while IsChecked is set, so
                                        // this programmatic change does not run
                                        // ToggleRansomwareProt. They are reattached through a
                                        // Background-priority dispatcher call afterwards. The
                                        // toggle is only synced while its panel is enabled, which
                                        // CommandBackupTargetDone restores.
                                        if (isEnabled != MainWindow.Inst.tsRansomwareProtection.IsChecked && MainWindow.Inst.stackRansomware.IsEnabled)
                                        {
                                            MainWindow.Inst.tsRansomwareProtection.Checked -= MainWindow.Inst.ToggleRansomwareProt;
                                            MainWindow.Inst.tsRansomwareProtection.Unchecked -= MainWindow.Inst.ToggleRansomwareProt;
                                            MainWindow.Inst.tsRansomwareProtection.IsChecked = isEnabled;
                                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate ()
                                            {
                                                MainWindow.Inst.tsRansomwareProtection.Checked += MainWindow.Inst.ToggleRansomwareProt;
                                                MainWindow.Inst.tsRansomwareProtection.Unchecked += MainWindow.Inst.ToggleRansomwareProt;

                                            }));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Ransomware check exception=" + ex.Message);
                                    }
                                }
                                else
                                {
                                    mIsRansomwareProt = null;
                                    MainWindow.Inst.stackRansomware.Visibility = Visibility.Collapsed;
                                }
                            }
                            else
                            {
                                MainWindow.Inst.stackRansomware.Visibility = Visibility.Collapsed;
                            }
                        }

                        // The update notice lasts three passes from a count of 3. Passes 1 and 2
                        // leave the count at 2 and then 1. Pass 3 drops it to 0, and the final
                        // block of that same pass reverts the status to ConnectedToServer.
                        if (mUpdateNeeded && mUpdateDisplayCount != 0)
                        {
                            --mUpdateDisplayCount;
                            DeviceMessage = @"An Update is Available!";
                            BackupStatus = BackupStatus.UpdateRequested;
                            MainWindow.Inst.stackRansomware.Visibility = Visibility.Collapsed;
                        }
                        else if (reset && MainWindow.Inst.menuRestoreData.IsEnabled == true)
                        {
                            // The main menu is greyed while a helper process runs; the IsEnabled
                            // test keeps this from repeating every pass.
                            MainWindow.Inst.menuStartBackup.IsEnabled = false;
                            MainWindow.Inst.menuEditBackup.IsEnabled = false;
                            MainWindow.Inst.menuBackupOptions.IsEnabled = false;
                            MainWindow.Inst.menuRestoreData.IsEnabled = false;
                            MainWindow.Inst.menuStartBackup.Opacity = 0.6;
                            MainWindow.Inst.menuEditBackup.Opacity = 0.6;
                            MainWindow.Inst.menuBackupOptions.Opacity = 0.6;
                            MainWindow.Inst.menuRestoreData.Opacity = 0.6;
                        }
                        else if (reset == false && MainWindow.Inst.menuStartBackup.IsEnabled == false
                            && BackupStatus == BackupStatus.ConnectedToServer && MainWindow.Inst.menuStartBackup.Opacity != 1)
                        {
                            // Restores the menu once the helpers are gone and the service is
                            // connected. The brush comes from the skin, but mCurrentColor is set
                            // to a fixed literal, which the colour comparison then uses. Unlike
                            // the colour block below, this branch does not check
                            // mMainStatusCallback for null.
                            SolidColorBrush solidStatusBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
                            mMainStatusCallback(solidStatusBrush);
                            mCurrentColor = (Color)new ColorConverter().ConvertFrom("#FF0058AA");

                            MainWindow.Inst.menuStartBackup.IsEnabled = true;
                            MainWindow.Inst.menuEditBackup.IsEnabled = true;
                            MainWindow.Inst.menuBackupOptions.IsEnabled = true;
                            MainWindow.Inst.menuRestoreData.IsEnabled = true;
                            MainWindow.Inst.menuStartBackup.Opacity = 1;
                            MainWindow.Inst.menuEditBackup.Opacity = 1;
                            MainWindow.Inst.menuBackupOptions.Opacity = 1;
                            MainWindow.Inst.menuRestoreData.Opacity = 1;
                        }
                        else if (!BootingBackupDrive && MainWindow.Inst.menuStartBackup.IsEnabled == true
                            && BackupStatus != BackupStatus.DriveRemoved && BackupStatus != BackupStatus.DriveNotFound && BackupStatus != BackupStatus.UpdateRequested
                            && BackupStatus != BackupStatus.ConnectedToServer && MainWindow.Inst.menuStartBackup.Opacity != 0.6)
                        {
                            // Greys the menu for any other status, such as NotConnected. Setting
                            // reset makes the state block below run on this pass even without a
                            // status change.
                            MainWindow.Inst.menuStartBackup.IsEnabled = false;
                            MainWindow.Inst.menuEditBackup.IsEnabled = false;
                            MainWindow.Inst.menuBackupOptions.IsEnabled = false;
                            MainWindow.Inst.menuRestoreData.IsEnabled = false;
                            MainWindow.Inst.menuStartBackup.Opacity = 0.6;
                            MainWindow.Inst.menuEditBackup.Opacity = 0.6;
                            MainWindow.Inst.menuBackupOptions.Opacity = 0.6;
                            MainWindow.Inst.menuRestoreData.Opacity = 0.6;
                            reset = true;
                        }
                    }
                    else
                    {
                        // Closing the menu re-arms the update notice for the next time it opens.
                        mUpdateDisplayCount = 3;
                    }

                    // Runs on a status change or whenever reset is true, so a pass with reset set
                    // refreshes the flash timer and colour even when the status has not changed.
                    if (BackupStatus != mPreviousState || reset == true)
                    {
                        try
                        {
                            switch (BackupStatus)
                            {
                                case BackupStatus.NotConnected:
                                case BackupStatus.MainMenuOpen:
                                case BackupStatus.ConnectedToServer:
                                case BackupStatus.DriveRemoved:
                                case BackupStatus.DriveNotFound:
                                case BackupStatus.UpdateRequested:
                                    // These idle states stop and dispose the flash timer; the log
                                    // line is written only when a timer was actually stopped.
                                    if (mFlashTimer != null)
                                    {
                                        mFlashTimer.Stop();
                                        mFlashTimer.Dispose();
                                        mFlashTimer = null;

                                        MainWindow.Inst.mMonitorLog.LogText(@"CheckBackupStatus: BackupStatus=" + BackupStatus.ToString());
                                    }
                                    break;

                                case BackupStatus.BackupInProgress:
                                    // The flash timer is created only once per BackupInProgress
                                    // period, and its callback delegate is pointed at IconFlash
                                    // first.
                                    if (mFlashTimer == null)
                                    {
                                        BackupProgressIconFlash.mIconFlashCallback = new BackupProgressIconFlash.IconFlashDelegate(IconFlash);
                                        mFlashTimer = new Timer();
                                        mFlashTimer.Interval = 500;
                                        mFlashTimer.Elapsed += new ElapsedEventHandler(BackupProgressIconFlash.IconFlashCallback);
                                        mFlashTimer.Enabled = true;
                                    }
                                    break;
                            }

                            if (mMainStatusCallback != null)
                            {
                                SolidColorBrush solidStatusBrush = null;

                                // NotConnected is red, UpdateRequested and MainMenuOpen are
                                // goldenrod, and every other state uses the skin's
                                // ColorMonitorStatus resource.
                                switch (BackupStatus)
                                {
                                    case BackupStatus.NotConnected:
                                        solidStatusBrush = new SolidColorBrush(Colors.Red);
                                        mCurrentColor = Colors.Red;
                                        break;

                                    case BackupStatus.UpdateRequested:
                                    case BackupStatus.MainMenuOpen:
                                        solidStatusBrush = new SolidColorBrush(Colors.Goldenrod);
                                        mCurrentColor = Colors.Goldenrod;
                                        break;

                                    default:
                                        solidStatusBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
                                        mCurrentColor = (Color)ColorConverter.ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
                                        break;
                                }

                                // The brush is sent only when the colour changes, so repeated
                                // passes in the same colour do not call back.
                                if (mCurrentColor != mPreviousColor)
                                {
                                    mMainStatusCallback(solidStatusBrush);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: BackupStatus section exception=" + ex.Message);
                        }
                        finally
                        {
                            // Runs even after an exception, so a failed pass is not retried until
                            // the status changes again or reset is set.
                            mPreviousState = BackupStatus;
                            mPreviousColor = mCurrentColor;
                        }
                    }

                    // Drive-missing statuses, and an update notice whose count has run out, last
                    // one pass. They are then replaced by ConnectedToServer with the skin colour.
                    if (BackupStatus == BackupStatus.DriveRemoved || BackupStatus == BackupStatus.DriveNotFound || (BackupStatus == BackupStatus.UpdateRequested && mUpdateDisplayCount == 0))
                    {
                        BackupStatus = BackupStatus.ConnectedToServer;

                        SolidColorBrush solidStatusBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);
                        mCurrentColor = (Color)ColorConverter.ConvertFromString(Shared.SkinSettingsAccess.resourceMap["ColorMonitorStatus"]);

                        // mPreviousColor was just updated by the finally above when that block
                        // ran, so this compares against the colour of this same pass.
                        if (mCurrentColor != mPreviousColor)
                        {
                            mMainStatusCallback(solidStatusBrush); 
                        }
                    }
                }));
            }
            catch(Exception ex)
            {
                MainWindow.Inst.mMonitorLog.LogError("CheckBackupStatus: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Each call swaps BackupInProgress and InitialState and leaves any other status alone,
        /// which makes the tray state alternate while the flash timer runs.
        /// </summary>
        private void IconFlash()
        {
            if (BackupStatus == BackupStatus.InitialState)
            {
                BackupStatus = BackupStatus.BackupInProgress;
            }
            else if (BackupStatus == BackupStatus.BackupInProgress)
            {
                BackupStatus = BackupStatus.InitialState;
            }
        }

        /// <summary>
        /// Reinterprets the raw pipe bytes as a MessageStruct by copying them into unmanaged memory
        /// and marshalling back out.
        /// </summary>
        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            PipeServer.MessageStruct messageIn;
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);

            // Copies exactly the struct's marshalled size. A shorter message array makes
            // Marshal.Copy throw, and MessageReceived's catch logs it.
            System.Runtime.InteropServices.Marshal.Copy(message, 0, ptr, size);
            messageIn = (PipeServer.MessageStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);

            return messageIn;
        }

        /// <summary>
        /// Called with the raw bytes for each message from the server, and marshalled synchronously
        /// onto the UI thread at Background priority. The first byte holds the message flag, and
        /// the flags are compared as an if-else chain, so at most one branch runs.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate ()
            {
                try
                {
                    if (message[0] == (byte)PipeServer.MessageFlag.VersionMismatch)
                    {
                        // LastBackupDate is set to the marker text "new".
                        BackupStatus = BackupStatus.VersionError;
                        mBackupConfig.LastBackupDate = @"new";
                        // Clearing DataContext and setting it back to this forces every tray
                        // binding to re-read its values.
                        mTaskBar.DataContext = null;
                        mTaskBar.DataContext = this;
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.BackupInProgress || message[0] == (byte)PipeServer.MessageFlag.RestoreInProgress)
                    {
                        // A restore in progress is shown with the same status as a backup, which
                        // starts the flash timer on the next pass.
                        BackupStatus = BackupStatus.BackupInProgress;
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.BackupInProgressResponseRansomwareActivity)
                    {
                        // Setting reset makes the next status pass run its state block. The
                        // ransomware statuses fall under the skin colour there.
                        BackupStatus = BackupStatus.RansomwareFileDetected;
                        reset = true;
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.BackupInProgressResponseAgedHandle)
                    {
                        BackupStatus = BackupStatus.RansomwareProtection;
                        reset = true;
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.BackupInProgressResponse)
                    {
                        try
                        {
                            // The service reports that no job is running, so the status returns to
                            // ConnectedToServer and any flash timer is stopped at once.
                            BackupStatus = BackupStatus.ConnectedToServer;

                            if (mFlashTimer != null)
                            {
                                mFlashTimer.Stop();
                                mFlashTimer.Dispose();
                                mFlashTimer = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            MainWindow.Inst.mMonitorLog.LogText(@"MessageReceived: BackupInProgressResponse message exeption error=" + ex.Message);
                        }
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.ToggleSafeModeDone)
                    {
                        MainWindow.Inst.mMonitorLog.LogText(@"MessageReceived=ToggleSafeModeDone");

                        if (BootingBackupDrive)
                        {
                            // The reply is parsed only when a backup drive is booted. A flag value
                            // of 0 in its first character means success.
                            PipeServer.MessageStruct messageIn = GetServerMessage(message);

                            if (!string.IsNullOrEmpty(messageIn.message))
                            {
                                // A first character that is not a digit makes Convert.ToUInt32
                                // throw, and the outer catch logs it.
                                if (Convert.ToUInt32(messageIn.message.Substring(0, 1)) == 0)
                                {
                                    PopupDialog popupDialog = new PopupDialog(Shared.SkinSettingsAccess.ProductName, "Command succeeded.\r\nSafe Mode access will be changed after the next reboot.");

                                    popupDialog.ShowDialog();

                                    // Negation leaves null as null; true and false swap, which
                                    // also updates the menu text.
                                    SafeModeSet = !SafeModeSet;
                                }
                                else
                                {
                                    PopupDialog popupDialog = new PopupDialog(Shared.SkinSettingsAccess.ProductName, "Command failed.");

                                    popupDialog.ShowDialog();
                                }

                                // The menu items are re-enabled and the status timer restarts
                                // whether or not the command succeeded. This only happens when the
                                // reply carries text.
                                Commands.ToggleSafeModeCommand.ClearMouseClickQueue();

                                MainWindow tempWin = Application.Current.MainWindow as MainWindow;

                                tempWin.menuLaunchScan.IsEnabled = true;
                                tempWin.menuToggleSafeMode.IsEnabled = true;
                                tempWin.menuStartBackup.IsEnabled = true;
                                tempWin.menuStartBackup.Opacity = 1;
                                tempWin.menuLaunchScan.Opacity = 1;
                                tempWin.menuToggleSafeMode.Opacity = 1;
                                tempWin.mBackupMonitor.mStatusTimer.Enabled = true;
                                tempWin.Cursor = null;
                            }
                        }
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.IsBootingBiosBootMenuDone)
                    {
                        MainWindow.Inst.mMonitorLog.LogText(@"MessageReceived=IsBootingBiosBootMenuDone");

                        PipeServer.MessageStruct messageIn = GetServerMessage(message);

                        if (!string.IsNullOrEmpty(messageIn.message))
                        {
                            // The first character is 1 for true, and any other digit gives false.
                            mBootingBiosMenu = Convert.ToUInt32(messageIn.message.Substring(0, 1)) == 1 ? true : false;
                        }
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.NetDriveMissing)
                    {
                        // Missing network drives are reported only when the original drive is
                        // booted.
                        if (!BootingBackupDrive)
                        {
                            PipeServer.MessageStruct messageIn = GetServerMessage(message);

                            if (!string.IsNullOrEmpty(messageIn.message))
                            {
                                // The first character is a code and the rest is the text shown.
                                // For example, "Cabc" shows "abc" with status DriveRemoved, and
                                // any other first character gives DriveNotFound.
                                DeviceMessage = messageIn.message.Substring(1);
                                BackupStatus = messageIn.message[0] == 'C' ? BackupStatus.DriveRemoved : BackupStatus.DriveNotFound;
                            }
                        }
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.CommandBackupTargetDone)
                    {
                        (Application.Current.MainWindow as MainWindow).stackRansomware.IsEnabled = true;
                    }
                    else if (message[0] == (byte)PipeServer.MessageFlag.CheckForOpenHandlesDone)
                    {
                        MainWindow.Inst.mMonitorLog.LogText(@"MessageReceived=CheckForOpenHandlesDone");

                        PipeServer.MessageStruct messageIn = GetServerMessage(message);

                        // Only replies addressed with "/P MONITOR" are handled. A reply starting
                        // with "YES" means open handles were found.
                        if (messageIn.message.Contains("/P MONITOR"))
                        {
                            bool openHandlesFound = messageIn.message.StartsWith("YES");
                            // The handle list is the text after the first "/O ". If that marker is
                            // absent, IndexOf returns -1, so -1 + 3 = 2 and the text from index 2
                            // onward is passed on.
                            string detectedHandles = messageIn.message.Substring(messageIn.message.IndexOf("/O ") + 3);
                            MainWindow.Inst.OpenHandlesCompleted(openHandlesFound, detectedHandles);
                        }
                    }
                }
                catch(Exception ex)
                {
                    MainWindow.Inst.mMonitorLog.LogText(@"MessageReceived: Exception error=" + ex.Message);
                }
            }));
        }
    }
}
