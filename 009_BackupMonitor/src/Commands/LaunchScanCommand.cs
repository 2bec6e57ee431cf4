/*
 * Runs the system malware scanner while the monitor's menu is locked. Execute saves the current
 * backup status, shows a wait cursor, and queues two UI-thread steps. At Send priority it disables
 * and dims three menu items, pauses the status timer and sets VIRUS_SCAN. At Background priority
 * it starts MRT.exe and a polling timer. CheckScannerStatus polls until neither scanner window is
 * found. It then stops the timer, flushes queued mouse clicks, restores the menus and the saved
 * status, and restarts the status timer.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Threading;
using BackupUtilities;
using System.Timers;
using System.Runtime.InteropServices;

namespace Commands
{
    class LaunchScanCommand : CommandBase<LaunchScanCommand>
    {
        private static System.Timers.Timer mStatusTimer;
        private static BackupUtilities.BackupStatus mBackupStatus;

        public override void Execute(object parameter)
        {
            BackupMonitor.MainWindow mMainWin = Application.Current.MainWindow as BackupMonitor.MainWindow;
            // Read here, before the queued step sets VIRUS_SCAN, so the real status can be put
            // back when the scan ends.
            mBackupStatus = mMainWin.mBackupMonitor.BackupStatus;
            mMainWin.Cursor = Cursors.Wait;
            // GUI changes (UI thread)
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate ()
            {
                // Disable menu and quit
                mMainWin.menuLaunchScan.IsEnabled = false;
                mMainWin.menuToggleSafeMode.IsEnabled = false;
                mMainWin.menuStartBackup.IsEnabled = false;
                mMainWin.menuStartBackup.Opacity = .6;
                mMainWin.menuLaunchScan.Opacity = .6;
                mMainWin.menuToggleSafeMode.Opacity = .6;

                // Paused for the length of the scan and re-enabled in CheckScannerStatus.
                mMainWin.mBackupMonitor.mStatusTimer.Enabled = false;
                mMainWin.mBackupMonitor.BackupStatus = BackupStatus.VIRUS_SCAN;

                return;
            }));
            // Background runs after Send, so the menus are locked before the scanner starts.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate ()
            {
                // Launch Malicious Software Removal Tool
                Process virusScan = new Process
                {
                    StartInfo = {
                        FileName = "MRT.exe",
                        WorkingDirectory = BackupUtilities.Shared.GetSpecialFolderPath.GetSystemFolder()
                    }
                };
                virusScan.Start();

                // Set multi-threaded timer for corruption scan status - 10 seconds
                mStatusTimer = new System.Timers.Timer(10000);
                mStatusTimer.Elapsed += CheckScannerStatus;
                mStatusTimer.Enabled = true;

                return;
            }));
        } // async function

        private static void CheckScannerStatus(Object source, ElapsedEventArgs e)
        {
            // The first check runs 10 s after launch. Setting 3000 here makes every later check 3
            // s apart.
            mStatusTimer.Interval = 3000;
            // The scanner counts as running while either its main window or its folder picker is
            // open.
            if ((BackupUtil.IsProcessTitleRunning("MRT.exe", "Microsoft Windows Malicious Software Removal Tool") == false)
                && (BackupUtil.IsProcessTitleRunning("MRT.exe", "Select Folder") == false))
            {
                // Dispatch as separate event, timer does not run on main window's thread.
                 Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate ()
                {
                    // Ends polling; the next Execute creates a new timer.
                    mStatusTimer.Stop();
                    mStatusTimer.Close();
                    BackupMonitor.MainWindow mMainWin = Application.Current.MainWindow as BackupMonitor.MainWindow;

                    // Remove any outstanding mouse clicks so they don't carry forward and cause difficult to trace issues
                    ClearMouseClickQueue();

                    mMainWin.menuLaunchScan.IsEnabled = true;
                    mMainWin.menuToggleSafeMode.IsEnabled = true;
                    mMainWin.menuStartBackup.IsEnabled = true;
                    mMainWin.menuStartBackup.Opacity = 1.0;
                    mMainWin.menuLaunchScan.Opacity = 1.0;
                    mMainWin.menuToggleSafeMode.Opacity = 1.0;

                    mMainWin.mBackupMonitor.BackupStatus = mBackupStatus;
                    mMainWin.mBackupMonitor.mStatusTimer.Enabled = true;
                    mMainWin.Cursor = null;

                    return;
                }));
            }
        }

        // Remove any outstanding mouse clicks so they don't carry forward and cause difficult to trace issues
        public static void ClearMouseClickQueue()
        {
            // The main window's HwndSource supplies the native handle that PeekMessage needs.
            var hwnd = (HwndSource)PresentationSource.FromVisual(Application.Current.MainWindow as BackupMonitor.MainWindow);
            var myHwnd = hwnd.Handle;

            // Mouse message range 0x0200 - 0x020D, remove from queue
            NativeMethods.Message aMessage;
            // The loop body is empty. With the remove flag 1, each call takes one mouse message
            // (0x0200-0x020D) for this window, and the loop ends when none remain.
            while (NativeMethods.PeekMessage(out aMessage, new HandleRef(hwnd, myHwnd),
                0x0200, 0x020D, 1)) ;
        } // ClearMouseClickQueue

        public override Boolean CanExecute(Object parameter)
        {
            return true;
        }
    } // class LaunchScanCommand
} // namespace 
