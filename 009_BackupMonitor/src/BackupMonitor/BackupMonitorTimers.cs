/*
 * Static handlers that the monitor's timers call on each tick. The status and icon-flash handlers
 * pass the tick on to a static delegate that is assigned elsewhere, so they do nothing until it is
 * set. The boot-media handler asks the service, over the shared pipe, to update ISO/VHD media. The
 * update handler runs the updater and records the result in the monitor's shared static fields.
 */
using BackupUtilities;
using System;
using System.Diagnostics;
using System.Timers;

namespace BackupMonitor
{
    // Backup monitor tooltip thread
    public class BackupProgressMonitorTimer
    {
        public delegate void BackupStatusDelegate();
        /// <summary>
        /// Null until assigned; BackupStatusCallback then skips the call.
        /// </summary>
        public static BackupStatusDelegate mBackupStatusCallback;

        public static void BackupStatusCallback(Object source, ElapsedEventArgs e)
        {
            mBackupStatusCallback?.Invoke();
            return;
        }
    }

    // Backup monitor icon flashing animation thread
    public class BackupProgressIconFlash
    {
        public delegate void IconFlashDelegate();
        public static IconFlashDelegate mIconFlashCallback;

        public static void IconFlashCallback(Object myObject, EventArgs myEventArgs)
        {
            mIconFlashCallback?.Invoke();
            return;
        }
    } // Class

    // Backup monitor iso/vhd flashboot update functions
    public class UsbBootUpdateTimer
    {
        public static void UsbBootUpdateCallback(Object source, ElapsedEventArgs e)
        {
            // With no pipe, the tick is dropped and no message is sent.
            if (BackupInProgressMonitor.mServicePipe != null)
            {
                PipeServer.MessageStruct s = new PipeServer.MessageStruct();
                s.id = PipeServer.MessageFlag.UPDATE_ISO_VHD;
                BackupInProgressMonitor.mServicePipe.SendMessage(s);
            }

            return;
        }
    } // Class UsbBootUpdateTimer


    // Backup monitor update function
    public class CheckForUpdatesTimer
    {
        public static void CheckForUpdatesCallback(Object source, ElapsedEventArgs e)
        {
            // Each run sets the interval to UPDATE_TIMEOUT, so any earlier interval only lasts
            // until the first tick.
            BackupInProgressMonitor.mUpdateTimer.Interval = BackupInProgressMonitor.UPDATE_TIMEOUT;
            // Check for updates
            Process updateChecker = new Process
            {
                StartInfo = {
                    FileName = Logging.GetAppPath(false) + "\\Updater.exe",
                    Arguments = "/NoUI"
                }
            };
            updateChecker.Start();
            // Blocks this timer callback until the updater exits, so ExitCode below is available.
            updateChecker.WaitForExit();

            // Exit code 1 means an update exists. Any other code leaves both fields unchanged.
            if (updateChecker.ExitCode == 1)
            {
                // Update is available
                BackupInProgressMonitor.mUpdateNeeded = true;
                BackupInProgressMonitor.mUpdateDisplayCount = 3;
            }

            return;
        }
    } // Class CheckForUpdatesTimer
} // Namespace
