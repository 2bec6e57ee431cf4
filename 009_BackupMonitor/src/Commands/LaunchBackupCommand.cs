/*
 * Command that acts on the backup job whose Guid is passed as the parameter. Guid.Empty, or a job
 * whose schedule is a VHD system backup, opens BackupSettings with that Guid. /FullSystem is added
 * for VHD jobs or professional configurations. Any other job starts ScheduleLauncher.exe to run
 * the backup now.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using BackupUtilities;

namespace Commands
{
    public class LaunchBackupCommand : CommandBase<LaunchBackupCommand>
    {
        public override void Execute(Object parameter)
        {
            // Get target selected
            Guid targetGuid = (Guid)parameter;
            // parameter must be a boxed Guid. Guid.Empty names no job, so it is not looked up.
            Boolean isVhd = targetGuid != Guid.Empty && BackupConfig.Instance[targetGuid].Schedule.IsVhdSystemBackup;

            // Run configuration/backup utility
            if (targetGuid == Guid.Empty || isVhd == true)
            {
                // Open the jobs list       
                Process webBrowserViewBackups = new Process
                {
                    StartInfo = {
                        FileName = "BackupSettings",
                        Arguments = "/GUID " + targetGuid + (isVhd == true || BackupConfig.Instance.ConfigProfessionalSoftware ? " /FullSystem":"")
                    }
                };
                // Guid.Empty is still passed as the /GUID value. A VHD job always gets
                // /FullSystem, whatever the configuration.
                webBrowserViewBackups.Start();
            }
            else
            {
                // Backup immediately
                Process backupUtil = new Process
                {
                    StartInfo = {
                        FileName = "ScheduleLauncher.exe",
                        Arguments = "/LAUNCHEDBYMONITOR /GUID " + targetGuid,
                        WorkingDirectory = System.Environment.CurrentDirectory
                    }
                };
                // The launcher is started and not awaited, so Execute returns at once.
                backupUtil.Start();            
            }
        } // Execute

        private static BackupConfig mBackupConfig = BackupConfig.Instance;

        public override Boolean CanExecute(Object parameter)
        {
            return true;
        }
    } // class LaunchBackupCommand
} // namespace
