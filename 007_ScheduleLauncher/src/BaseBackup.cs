using BackupUtilities;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ScheduleLauncher
{
    /// <summary>
    /// Root of the two launch pages (data and system): the job, the log and the settings they
    /// share, the activation gate they pass before building and the show/hide of the launcher.
    /// </summary>
    public class BaseBackup : UserControl
    {
        protected Guid mJobGuid = Guid.Empty;
        protected Logging mAppLog = new Logging(Logging.LogFile.LaunchScheduler);
        protected BackupConfig mBackupConfig = BackupConfig.Instance;

        public BaseBackup()
        {
        }

        /// <summary>
        /// An expired trial launches no backup: the expired-trial message is shown and the
        /// launcher ends with 0 (cancelled), as the monitor and the options do.
        /// </summary>
        public void CheckActivation()
        {
            if (SoftwareTrial.IsTrialExpired)
            {
                mAppLog.LogText("CheckActivation: Trial expired, backup not launched");
                BackupUtil.StartProcess(Logging.GetAppPath() + "\\MessageWindow.exe", "/TrialExpired", Logging.GetAppPath(), ProcessWindowStyle.Normal, 0);
                ConnectDevice.mReturnCode = 0;
                Environment.Exit(ConnectDevice.mReturnCode);
            }
        }

        public void ShowWindow(bool show)
        {
            (Application.Current.MainWindow as MainWindow).ShowWindow(show);
        }
    }
}
