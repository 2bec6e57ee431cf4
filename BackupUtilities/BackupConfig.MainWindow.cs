namespace BackupUtilities
{
    /// <summary>
    /// Settings the main window of the setup wizard (008) reads and writes: the BitLocker key
    /// folder and level, the maintenance partitions, the monitor window, the boot drive of a
    /// restore and its drive-letter translation.
    /// </summary>
    public partial class BackupConfig
    {
        /// <summary>
        /// How the drive letters of a restored source are translated.
        /// </summary>
        public enum TranslationFeature : uint
        {
            eTranslationNone = 0,
            eTranslationOfBackup = 1
        }

        // The folder the BitLocker recovery key is saved to, and the stronger (AES 256) level
        public string BitLockerPath { get { return GetSetting("BitLockerPath"); } set { SetSetting("BitLockerPath", value); } }
        public bool BitLockerLevel { get { return GetBool("BitLockerLevel"); } set { SetBool("BitLockerLevel", value); } }

        // The maintenance partitions of the source are left out of the target layout
        public bool ConfigExcludeMaintParts { get { return GetBool("ExcludeMaintParts"); } set { SetBool("ExcludeMaintParts", value); } }

        // The monitor window is shown once, after the first setup
        public bool HasMonitorWindowBeenShown { get { return GetBool("MonitorWindowShown"); } set { SetBool("MonitorWindowShown", value); } }

        public TranslationFeature SourceDriveTranslation
        {
            get { return (TranslationFeature)GetUInt("SourceDriveTranslation", (uint)TranslationFeature.eTranslationNone); }
            set { SetUInt("SourceDriveTranslation", (uint)value); }
        }

        /// <summary>
        /// The first run records the disk Windows started from; a later start from another disk
        /// (the backup drive) sets IsBackupDriveBooted.
        /// </summary>
        public void CheckBootDriveStatus(string bootSignature)
        {
            if (string.IsNullOrEmpty(bootSignature))
            {
                return;
            }

            if (string.IsNullOrEmpty(OriginalBootSignature))
            {
                OriginalBootSignature = bootSignature;
            }
            IsBackupDriveBooted = OriginalBootSignature != bootSignature;
        }
    }
}
