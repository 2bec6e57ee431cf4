using System;

namespace BackupUtilities
{
    /// <summary>
    /// The settings the backup monitor (009) reads and writes: its restart count, the boot state of a
    /// restored or backup drive, and the last backup date its tooltip counts from.
    /// </summary>
    public partial class BackupConfig
    {
        // Tray start attempts in a row that did not get a tray icon
        public int ConfigMonitorRestartCounter { get { return (int)GetUInt("MonitorRestartCounter"); } set { SetUInt("MonitorRestartCounter", (uint)Math.Max(value, 0)); } }

        // Set when the system runs from a drive just restored; the monitor asks about the BitLocker TPM once
        public bool ConfigBootingRestoredDrive { get { return GetBool("BootingRestoredDrive"); } set { SetBool("BootingRestoredDrive", value); } }

        // Signature of the disk the system normally boots from (the target of the safe mode switch)
        public string OriginalBootSignature { get { return GetSetting("OriginalBootSignature"); } set { SetSetting("OriginalBootSignature", value); } }

        // Date of the last full-system backup; "new" when none is known for this version
        public string LastBackupDate { get { return GetSetting("LastBackupDate"); } set { SetSetting("LastBackupDate", value); } }

        /// <summary>
        /// Whole days since LastBackupDate; -1 when no date is known.
        /// </summary>
        public int ElapsedBackupDays
        {
            get
            {
                DateTime lastBackup;
                return DateTime.TryParse(LastBackupDate, out lastBackup) ? (DateTime.Now - lastBackup).Days : -1;
            }
        }
    }
}
