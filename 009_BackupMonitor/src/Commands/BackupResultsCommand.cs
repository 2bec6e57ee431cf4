using System;
using System.Diagnostics;

namespace Commands
{
    // Command for viewing backup results
    public class BackupResultsCommand : CommandBase<BackupResultsCommand>
    {
        /// <summary>
        /// Starts BackupStatistics.exe from the current directory and returns immediately; a start
        /// failure propagates as an exception to the caller.
        /// </summary>
        public override void Execute(Object parameter)
        {
            // Launch Backup Manager
            Process vhdManager = new Process
            {
                StartInfo = {
                    FileName = "BackupStatistics.exe",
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
