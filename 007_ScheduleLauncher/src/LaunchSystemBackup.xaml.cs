/*
 * Asks the user whether a scheduled system backup runs as incremental or full, then hands off and
 * exits. The constructor hides the main window and fills in the connected device. For a VHD
 * schedule it selects full at once. Otherwise it sends a pipe request for incremental totals and
 * waits for the reply passed to GetIncrementalSystemTotals, which shows the counts and reveals the
 * window. OK starts BackupSettings, or signals one that is already running, through the exit code.
 * Cancel first sends any needed drive-restore message to the service and then exits with 0.
 */
#nullable disable

using BackupUtilities;
using Shared;

using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;


namespace ScheduleLauncher
{
    /// <summary>
    /// Interaction logic for LaunchSystemBackup.xaml
    /// </summary>
    public partial class LaunchSystemBackup : BaseBackup
    {
        /// <summary>
        /// This is set once, when the type is first used, so the main window must already exist by
        /// then. Every instance shares it.
        /// </summary>
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Window height in pixels. It is applied when the incremental view is chosen and also when
        /// there are no changed files.
        /// </summary>
        uint MainHeightInc = 483;
        private bool FullSystemOnly { get; set; }
        public IDictionary mVhdExclusions = new Dictionary<char, UInt64>();

        public LaunchSystemBackup(Guid jobGuid)
            : base()
        {
            try
            {
                mJobGuid = jobGuid;
                CheckActivation();
                InitializeComponent();

                // The window stays hidden until a choice can be offered. It is shown at once for
                // full-only jobs, or later when the totals reply arrives.
                mMainWin.Hide();
				if (MainWindow.mLaunchedBySettings || MainWindow.mLaunchedByMonitor)
                {
                    tbTitle.Text = ScheduleLauncher.Resources.LauncherStrings.Title_LaunchBackup;
                    tbTitle.FontSize = 24;
                    tbTitle.TextAlignment = TextAlignment.Left;
                }
                else
                {
					tbTitle.Text = ScheduleLauncher.Resources.LauncherStrings.Title_OnConnect;
					tbTitle.TextAlignment = TextAlignment.Left;
				}

                // Set the signiture of the connected device
                var backups = new BackupUtilities.DeviceList(false, mAppLog);
                // If no device is found, the labels keep their XAML defaults.
                if (backups.mBackupDevice != null)
                {
                    lblOnConnectModel.Text = backups.mBackupDevice.deviceModel;
                    lblOnConnectCapacity.Text = backups.mBackupDevice.capacity;
                    lblOnConnectLetters.Text = backups.mBackupDevice.driveLetters;
                }

                // Hide the incremental display for VHD backups
                FullSystemOnly = (mBackupConfig[mJobGuid] != null && mBackupConfig[mJobGuid].Schedule.IsVhdSystemBackup);

                // The integer DataContext tells the XAML which state applies: 0 for full-only VHD,
                // 2 while waiting for incremental totals, and 1 (set later) when there are no
                // changed files.
                DataContext = FullSystemOnly ? 0 : 2;
                if (FullSystemOnly)
                {
                    controlFullSys_Click(null, null);
                    mMainWin.Show();
                }
                else
                {
                    // Send message to check for changed background files
                    var msg = new PipeServer.MessageStruct
                    {
                        id = PipeServer.MessageFlag.cmdIncrementalSystemTotals,
                        message = $"/GUID { mJobGuid.ToString() }",
                    };
                    ConnectDevice.mServicePipe.SendMessage(msg);
                    mAppLog.LogText($"LaunchSystemBackup: SendMessage=GetIncrementalSystemTotal");
                }
            }
            catch (Exception Ex)
            {
                mAppLog.LogError($"LaunchSystemBackup: Guid={mJobGuid.ToString()} -> Exception Error=" + Ex.Message);
				MessageBox.Show(ScheduleLauncher.Resources.LauncherStrings.Errors_ScheduledBackupFailed, SkinSettingsAccess.ProductName);
				Environment.Exit(0);
            }
        }

        public void GetIncrementalSystemTotals(string msg)
        {
            UInt64 fileTotal = 0;
            UInt64 byteTotal = 0;
            UInt64 folderTotal = 0;
            try
            {
                // The reply is a three-character prefix followed by "files folders bytes". For
                // example, "120 8 5242880" gives 120 files, 8 folders and 5,242,880 bytes. If
                // there are fewer than two spaces, nothing is displayed and the window stays
                // hidden.
                msg = msg.Remove(0,3);      // Remove command and spacing
                var idx = msg.IndexOf(' ');
                if (idx != -1)
                {
                    fileTotal = Convert.ToUInt64(msg.Substring(0, idx));
                    mAppLog.LogText("SetBackupDisplayFileAndByteTotals: File total=  " + fileTotal.ToString("n0"));

                    msg = msg.Remove(0, idx + 1);
                    idx = msg.IndexOf(' ');
                    if (idx != -1)
                    {
                        folderTotal = Convert.ToUInt64(msg.Substring(0, idx));
                        mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Folder total=" + folderTotal.ToString("n0"));

                        msg = msg.Remove(0, idx + 1);
                        // Convert.ToUInt64 throws on non-numeric or negative text. The catch below
                        // logs it and leaves the window hidden.
                        byteTotal = Convert.ToUInt64(msg);
                        mAppLog.LogText("SetBackupDisplayFileAndByteTotals: Byte total=  " + byteTotal.ToString("n0"));

                        // Controls are updated through the application dispatcher at the highest
                        // priority, so they are touched on their own thread.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new ThreadStart(() =>
                        {
                            // The "#,#" format turns 0 into an empty string, which is why zero is
                            // written out explicitly.
                            tbIncFileCount.Text = (fileTotal == 0) ? "0" : fileTotal.ToString("#,#");
                            tbIncFileTotal.Text = byteTotal.ToFileSize();

                            mMainWin.Show();

                            // With no changed files there is nothing to back up incrementally, so
                            // full system is forced and the window is resized.
                            if (fileTotal == 0)
                            {
                                DataContext = 1;
                                controlFullSys_Click(null, null);

                                mAppLog.LogError($"GetIncrementalSystemTotals: incremental backup totals=0");
                                Application.Current.MainWindow.MaxHeight = MainHeightInc;
                                Application.Current.MainWindow.MinHeight = MainHeightInc;
                                Application.Current.MainWindow.Height = MainHeightInc;
                            }
                            else
                            {
                                radioIncremental_Click(null, null);
                            }
                        }));
                    }
                }
            }
            catch (Exception Ex)
            {
                mAppLog.LogError($"GetIncrementalSystemTotals: Guid={mJobGuid.ToString()} -> Exception Error=" + Ex.Message);
            }
        }

        private void controlIncremental_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked in code does not raise Click, so the radio handler is called
            // directly.
            radioIncremental.IsChecked = true;
            radioIncremental_Click(null, null);
        }

        private void controlFullSys_Click(object sender, RoutedEventArgs e)
        {
            radioFullSys.IsChecked = true;
            radioFullSys_Click(null, null);
        }

        private void radioIncremental_Click(object sender, RoutedEventArgs e)
        {
            // Resize window for larger display
            Application.Current.MainWindow.MaxHeight = MainHeightInc;
            Application.Current.MainWindow.MinHeight = MainHeightInc;
            Application.Current.MainWindow.Height = MainHeightInc;
        }

        private void radioFullSys_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // If full system requested, get info for target drive
            if (radioFullSys.IsChecked == true)
            {
                var backups = new BackupUtilities.DeviceList(false, mAppLog);
                BackupUtilities.DeviceList.BackupDevice target = backups[mBackupConfig[mJobGuid].targetSigniture];
            }

            // The window is hidden before handing off, because the process ends at the bottom of
            // this method.
            ShowWindow(false);
            if (BackupUtil.IsProcessRunning("BackupSettings"))
            {
                // A running BackupSettings is told the choice only through the exit code: 2 for
                // full system, 1 for incremental.
                ConnectDevice.mReturnCode = (radioFullSys.IsChecked == true) ? 2 : 1;
            }
            else
            {
                Process process = new Process();
                process.StartInfo.FileName = "BackupSettings";
                // For example, choosing full produces "/GUID <job guid> /FullSystem", while
                // incremental leaves out the flag.
                process.StartInfo.Arguments = (radioFullSys.IsChecked != true)
                        ? $"/GUID {mJobGuid.ToString()}"
                        : $"/GUID {mJobGuid.ToString()} /FullSystem";
                process.Start();
                mAppLog.LogText($"btnOK_Click: Backup launched successfully");
                ConnectDevice.mReturnCode = 1;
            }

            // The process ends here, so nothing after OK runs in this window.
            Environment.Exit(ConnectDevice.mReturnCode);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.Hide();

			// Restart monitor if conditions are met
            if (ConnectDevice.mDriveWasDisabled &&
                mBackupConfig[mJobGuid]?.Schedule.IsRansomwareProtection == true)
            {
                var msgTarg = new PipeServer.MessageStruct
                {
                    id = PipeServer.MessageFlag.cmdTargetStatus,
                    message = "/L 1 /D " + ConnectDevice.mTargetDevice.deviceSignature,
                };
                ConnectDevice.mServicePipe.SendMessage(msgTarg);
                mAppLog.LogText($"btnCancel_Click: SendMessage=TargetStatus");
            }
            else if (ConnectDevice.mDriveStatus == BackupConfig.BitLockerStatus.VolumeLocked)
            {
                var msg = new PipeServer.MessageStruct
                {
                    id = PipeServer.MessageFlag.cmdEncryptLockVolumes,
                };
                ConnectDevice.mServicePipe.SendMessage(msg);
                mAppLog.LogText($"btnCancel_Click: SendMessage=EncryptLockVolumes");
            }


			mAppLog.LogText("LaunchSystemBackup::btnCancel_Click: Scheduled backup cancelled by user");
            try
            {
                ShowWindow(false);
                // Exit is queued for when the dispatcher is idle. The sleep then blocks the UI
                // thread for 15 seconds before the pipe closes and the process exits with 0. The
                // catch below covers only the queuing, not failures inside the queued work.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(() =>
                {
                    Thread.Sleep(15000);
                    ConnectDevice.mServicePipe.ClosePipe();
                    ConnectDevice.mReturnCode = 0;
                    Environment.Exit(ConnectDevice.mReturnCode);
                }));
            }
            catch (Exception Ex)
            {
                mAppLog.LogError("LaunchSystemBackup::btnCancel_Click: Exception error=" + Ex.Message);
            }
        }
    }
}
