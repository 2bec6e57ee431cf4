using System;
using System.Diagnostics;

namespace Commands
{
    // Command for viewing VHDs
    public class ViewVhdManagerCommand : CommandBase<ViewVhdManagerCommand>
    {
        /// <summary>
        /// Starts RestoreData.exe from the current directory without waiting; a start failure
        /// throws out of Execute because nothing catches it here.
        /// </summary>
        public override void Execute(Object parameter)
        {
            // Launch Backup Manager
            Process vhdManager = new Process
            {
                StartInfo = {
                    FileName = "RestoreData.exe",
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
