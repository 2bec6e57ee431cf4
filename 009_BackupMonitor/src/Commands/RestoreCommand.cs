/*
 * Prepares and starts the restore utility. Execute deletes the saved device list file, retrying
 * once after 100 ms if the first delete throws. It then builds a new DeviceList and starts
 * BackupSettings.exe with /LicenseOK /Restore from the current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Commands
{
    public class RestoreCommand : CommandBase<RestoreCommand>
    {
        public override void Execute(Object parameter)
        {

            // Remove old device list so we can regenerate for the restore source drive.
            try
            {
                File.Delete(BackupUtilities.Logging.GetDeviceListPath());
            }
            catch (Exception ex)
            {
                BackupMonitor.MainWindow.Inst.mMonitorLog.LogText("RestoreCommand::Execute: Exception error deleting device list xml=" + ex.Message);
                // Failures are only logged. Even after the second failure, Execute goes on to
                // build the list and start the restore.
                Thread.Sleep(100);
                // One more try
                try
                {
                    File.Delete(BackupUtilities.Logging.GetDeviceListPath());
                }
                catch (Exception ex1)
                {
                    BackupMonitor.MainWindow.Inst.mMonitorLog.LogText("RestoreCommand::Execute: Second chance exception error deleting device list xml=" + ex1.Message);
                }
            }

            // The object is not kept; it is created for the work its constructor does, which runs
            // after the old file has been removed.
            new BackupUtilities.DeviceList(true, false, BackupMonitor.MainWindow.Inst.mMonitorLog);

            // Launch restore utility
            Process restoreFiles = new Process
            {
                StartInfo = {
                    FileName = "BackupSettings.exe",
                    Arguments = "/LicenseOK /Restore",
                    WorkingDirectory = System.Environment.CurrentDirectory
                }
            };
            restoreFiles.Start();
        } // Execute

        public override Boolean CanExecute(Object parameter)
        {
            // Only used to launch the configuration / restore utility
            return true;
        }
    } // class Restore
} // namespace Commands
