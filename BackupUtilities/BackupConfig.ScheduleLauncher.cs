using System;

namespace BackupUtilities
{
    /// <summary>
    /// Exit code of the launcher's data page (007) when BackupSettings (008) started it: the
    /// backup type, with the purge flag added. The system page returns 1 (incremental) or 2 (full
    /// system), the same values.
    /// </summary>
    [Flags]
    public enum LauncherExitCodeOptions
    {
        LAUNCH_DATA_INCREMENTAL = 0x01,
        LAUNCH_DATA_FULL = 0x02,
        LAUNCH_PURGE = 0x04
    }

    /// <summary>
    /// The BitLocker setting the launcher (007) reads, and the decoding of its exit code.
    /// </summary>
    public partial class BackupConfig
    {
        // The BitLocker password is kept for scheduled backups (in the device list)
        public bool IsBitLockerOnSchedule
        {
            get { return GetBool("BitLockerOnSchedule"); }
            set { SetBool("BitLockerOnSchedule", value); }
        }

        /// <summary>
        /// The launcher asked for a full backup (data page LAUNCH_DATA_FULL, system page 2).
        /// </summary>
        public static bool IsFullBackup(int exitCode)
        {
            return (exitCode & (int)LauncherExitCodeOptions.LAUNCH_DATA_FULL) != 0;
        }

        /// <summary>
        /// The launcher asked to purge the old versions after the backup.
        /// </summary>
        public static bool IsPurgeVersions(int exitCode)
        {
            return (exitCode & (int)LauncherExitCodeOptions.LAUNCH_PURGE) != 0;
        }
    }
}
