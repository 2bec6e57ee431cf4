namespace BackupUtilities
{
    /// <summary>
    /// The site licence's choices for the main window of the setup wizard (008): which steps the
    /// install shows and the preset options and BitLocker settings.
    /// </summary>
    public partial class SiteLicenseConfig
    {
        public bool AllowBitLockerDuringInstall { get { return GetSiteBool("AllowBitLockerDuringInstall", true); } }

        // Preset launch options
        public bool OptionSchedule { get { return GetSiteBool("OptionSchedule", false); } }
        public bool OptionRansome { get { return GetSiteBool("OptionRansome", false); } }
        public bool ExcludeTempFolders { get { return GetSiteBool("ExcludeTempFolders", false); } }

        // Preset BitLocker settings
        public bool BitLockerAes256 { get { return GetSiteBool("BitLockerAes256", false); } }
        public bool BitLockerUnlockOnConnect { get { return GetSiteBool("BitLockerUnlockOnConnect", false); } }
        public bool BitLockerLockOnCompletion { get { return GetSiteBool("BitLockerLockOnCompletion", false); } }
        public bool BitLockerSchedule { get { return GetSiteBool("BitLockerSchedule", false); } }
    }
}
