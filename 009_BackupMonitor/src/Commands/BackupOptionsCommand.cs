using System;
using System.Diagnostics;

namespace Commands
{
    // Command for updating backup options
    public class BackupOptionsCommand : CommandBase<BackupOptionsCommand>
    {
        /// <summary>
        /// Starts BackupOptions.exe from the current directory and returns at once; the child
        /// process and its exit are not tracked.
        /// </summary>
        public override void Execute(Object parameter)
        {
            // Launch Backup Manager
            Process vhdManager = new Process
            {
                StartInfo = {
                    FileName = "BackupOptions.exe",
                    WorkingDirectory = System.Environment.CurrentDirectory
                }
            };
            vhdManager.Start();
        } // Execute

        public override Boolean CanExecute(Object parameter)
        {
            // Only used to launch the configuration / restore utility
            return true;
        }

    } // class Restore
} // namespace Commands
