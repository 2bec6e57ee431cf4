using System;

namespace BackupUtilities
{
    /// <summary>
    /// The editions of this installation and the options the options panel, the password prompt
    /// and the message window read and write.
    /// </summary>
    public partial class BackupConfig
    {
        // Editions
        public bool ConfigExpressSoftware { get { return GetBool("ExpressSoftware"); } set { SetBool("ExpressSoftware", value); } }
        public bool ConfigExecutiveSoftware { get { return GetBool("ExecutiveSoftware"); } set { SetBool("ExecutiveSoftware", value); } }
        public bool ConfigSurvivalSoftware { get { return GetBool("SurvivalSoftware"); } set { SetBool("SurvivalSoftware", value); } }

        // Run on connect; the options panel edits the "autorun" element itself
        public bool ConfigAutorun { get { return GetBool("autorun"); } }

        // BitLocker auto-unlock of the backup drive
        public bool BitLockerAutoUnlock { get { return GetBool("BitLockerAutoUnlock"); } set { SetBool("BitLockerAutoUnlock", value); } }

        // Time the last boot from the backup drive took, "m-s"
        public string ConfigStartupBootTime { get { return GetSetting("StartupBootTime"); } set { SetSetting("StartupBootTime", value); } }

        // The notice after a boot from the backup drive shows until the user turns it off
        public bool ShowBootingFromBackupDriveMsg { get { return GetSetting("ShowBootingFromBackupDriveMsg", "1") == "1"; } set { SetBool("ShowBootingFromBackupDriveMsg", value); } }

        // Secure boot edition: the internal drive whose access is switched, and the VPN offer
        public string SecureInternalId { get { return GetSetting("SecureInternalId"); } set { SetSetting("SecureInternalId", value); } }
        public bool SecureInternalEnable { get { return GetBool("SecureInternalEnable"); } set { SetBool("SecureInternalEnable", value); } }
        public bool SecureVpnInstalled { get { return GetBool("SecureVpnInstalled"); } set { SetBool("SecureVpnInstalled", value); } }

        // The partner (publisher) the installation was sold through
        public uint PartnerId { get { return GetUInt("PartnerId"); } }

        /// <summary>
        /// True when Windows shows its user interface in English.
        /// </summary>
        public static bool IsLangEnglish
        {
            get { return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en"; }
        }
    }
}
