/*
 * Command that starts BackupSettings.exe from the current directory with /LicenseOK, adding
 * /LoadJobEditor when the configuration is executive or professional. Otherwise the arguments are
 * "/LicenseOK " with a trailing space.
 */
using BackupUtilities;
using System;
using System.Diagnostics;

namespace Commands
{
    public class ViewJobsCommand : CommandBase<ViewJobsCommand>
    {
        public override void Execute(Object parameter)
        {
            // Launch Backup Manager
            Process jobManager = new Process
            {
                StartInfo = {
                    FileName = "BackupSettings.exe",
                    Arguments = "/LicenseOK " + (BackupConfig.Instance.ConfigExecutiveSoftware || BackupConfig.Instance.ConfigProfessionalSoftware ? "/LoadJobEditor": ""),
                    WorkingDirectory = System.Environment.CurrentDirectory
                }
            };
            jobManager.Start();
        } // Execute

        public override Boolean CanExecute(Object parameter)
        {
            // Only used to launch the configuration / restore utility
            return true;
        }
    } // class
} // namespace
