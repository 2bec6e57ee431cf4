using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Threading;
using BackupUtilities;
using BackupOptions;
using Shared;
using System.Timers;
using System.Runtime.InteropServices;

namespace Commands
{
    class ToggleSafeModeCommand : CommandBase<ToggleSafeModeCommand>
    {
        private static DeviceList mDevList;

        /// <summary>
        /// Disables the scan, safe-mode and backup menu items and asks the service to restart with
        /// safe mode flipped; the menu items are not re-enabled here.
        /// </summary>
        public override void Execute(object parameter)
        {
            BackupMonitor.MainWindow mMainWin = Application.Current.MainWindow as BackupMonitor.MainWindow;
            mMainWin.Cursor = Cursors.Wait;
            mDevList = new DeviceList(false, false, BackupMonitor.MainWindow.Inst.mMonitorLog);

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

                // Send restart command via named pipe

                // Boot is from Bios or Windows boot menu dropdown source?  mBootingBiosMenu, false = Windows Boot, true = Bios
                String source = BackupConfig.Instance.OriginalBootSignature;
                // From the Windows boot menu the target is the current source disk signature, read
                // from a fresh device list; from the BIOS menu it stays the signature stored in
                // the configuration.
                if (mMainWin.mBackupMonitor.mBootingBiosMenu == false)
                {
                    source = (new DeviceList(false, false, BackupMonitor.MainWindow.Inst.mMonitorLog)).mSrcSignature;
                    BackupMonitor.MainWindow.Inst.mMonitorLog.LogText("ToggleSafeModeCommand: Booting from WinMenu -> Source sig="+source);
                }
                else
                {
                    BackupMonitor.MainWindow.Inst.mMonitorLog.LogText("ToggleSafeModeCommand: Booting from BIOS -> OriginalBootSignature sig=" + source);
                }

                // Schedule SafeMode change and message producer
                PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                // The argument string built below carries the safe-mode choice.
                msg.id = PipeServer.MessageFlag.ToggleSafeMode;

                // Example: Windows boot menu with safe mode off gives "/W /R /Y /MENU <product>
                // /TARGET <sig>"; /N replaces /Y when safe mode is already set, and /W is left out
                // for BIOS.
                msg.message = (mMainWin.mBackupMonitor.mBootingBiosMenu == false ? "/W " : "");
                msg.message += "/R ";
                msg.message += (mMainWin.mBackupMonitor.SafeModeSet == true ? "/N " : "/Y ");
                msg.message += "/MENU " + SkinSettingsAccess.ProductName;

                msg.message += " /TARGET " + source;

                BackupMonitor.BackupInProgressMonitor.mServicePipe.SendMessage(msg);
                return;
            }));
            return;
        } // Async function

        // Remove any outstanding mouse clicks so they don't carry forward and cause difficult to trace issues
        public static void ClearMouseClickQueue()
        {
            // Flag 1 removes each peeked message, and the loop ends when none in the range remain
            // for this window. PeekMessage only sees the calling thread's queue, so this must run
            // on the UI thread.
            var hwnd = (HwndSource)PresentationSource.FromVisual(Application.Current.MainWindow as BackupMonitor.MainWindow);
            var myHwnd = hwnd.Handle;

            // Mouse message range 0x0200 - 0x020D, remove from queue
            NativeMethods.Message aMessage;
            while (NativeMethods.PeekMessage(out aMessage, new HandleRef(hwnd, myHwnd),
                0x0200, 0x020D, 1)) ;
        } // ClearMouseClickQueue

        public override Boolean CanExecute(Object parameter)
        {
            return true;
        }
    } // class ToggleSafeModeCommand
} // namespace 
