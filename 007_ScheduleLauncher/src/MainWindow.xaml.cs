using BackupUtilities;
using Shared;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ScheduleLauncher
{
    /// <summary>
    /// Starts hidden and reads what its callers pass:
    ///   /GUID g /TASKSCHEDULER [/FULL|/FullSystem] [/shutdown]  (the scheduled task of the server)
    ///   /GUID g /LAUNCHEDBYSETTINGS                             (BackupSettings, reads the exit code)
    ///   /LAUNCHEDBYMONITOR /GUID g                              (BackupMonitor)
    ///   /CONNECTDEVICE sig                                      (wait for a VHD host, exit 1 once connected)
    ///   /UNINSTALL                                              (remove the backup schedules)
    /// A job is handed to ConnectDevice, whose page goes into row 1 of MainGrid.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static bool mLaunchedByScheduler = false;
        public static bool mLaunchedBySettings = false;
        public static bool mLaunchedByMonitor = false;
        // /FULL and /FullSystem of a scheduled run turn these off
        public static bool mIncrementalDataBackup = true;
        public static bool mIncrementalSysBackup = true;

        private static Logging mLog = new Logging(Logging.LogFile.LaunchScheduler);
        private ConnectDevice mConnectDevice = null;

        public MainWindow()
        {
            SkinSettingsAccess.ReadSettings();
            InitializeComponent();
            tbProduct.Text = SkinSettingsAccess.ProductName;
            Title = SkinSettingsAccess.ProductName;

            try
            {
                string[] args = Environment.GetCommandLineArgs();
                Guid jobGuid = Guid.Empty;
                string deviceSig = null;
                bool uninstall = false;

                // Element 0 is the executable path
                for (int i = 1; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (arg.Equals("/GUID", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        jobGuid = new Guid(args[++i]);
                    else if (arg.Equals("/CONNECTDEVICE", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        deviceSig = args[++i];
                    else if (arg.Equals("/TASKSCHEDULER", StringComparison.OrdinalIgnoreCase))
                        mLaunchedByScheduler = true;
                    else if (arg.Equals("/LAUNCHEDBYSETTINGS", StringComparison.OrdinalIgnoreCase))
                        mLaunchedBySettings = true;
                    else if (arg.Equals("/LAUNCHEDBYMONITOR", StringComparison.OrdinalIgnoreCase))
                        mLaunchedByMonitor = true;
                    else if (arg.Equals("/FULL", StringComparison.OrdinalIgnoreCase))
                        mIncrementalDataBackup = false;
                    else if (arg.Equals("/FullSystem", StringComparison.OrdinalIgnoreCase))
                        mIncrementalSysBackup = false;
                    else if (arg.Equals("/UNINSTALL", StringComparison.OrdinalIgnoreCase))
                        uninstall = true;
                }
                mLog.LogText("MainWindow: Arguments=" + string.Join(" ", args, 1, args.Length - 1));

                if (uninstall)
                {
                    new RemoveBackupSchedules().ConnectToServiceAndRemoveBackupSchedules();
                }
                else if (deviceSig != null)
                {
                    // Only the job constructor subscribes; Cancel hides the window through it
                    ConnectDevice.ShowWindowCallback += ShowWindow;
                    mConnectDevice = new ConnectDevice(deviceSig, true, mLog);
                    Grid.SetRow(mConnectDevice, 1);
                    MainGrid.Children.Add(mConnectDevice);
                    Visibility = Visibility.Visible;
                }
                else if (jobGuid != Guid.Empty)
                {
                    // ConnectDevice and the pages look the job up in the settings
                    BackupConfig.Instance.ReadBackupJobs(false);
                    mConnectDevice = new ConnectDevice(jobGuid, false, mLog);
                    Grid.SetRow(mConnectDevice, 1);
                    MainGrid.Children.Add(mConnectDevice);
                }
                else
                {
                    mLog.LogError("MainWindow: No job or device given");
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("MainWindow: Exception error=" + ex.Message);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Shows or hides the launcher (ConnectDevice.ShowWindowCallback and the pages).
        /// </summary>
        public void ShowWindow(bool show)
        {
            if (show)
                Show();
            else
                Hide();
        }
    }
}
