using System;
using System.Collections.Generic;
using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// The site licence options the setup wizard (008) follows. Without a site-licence file the
    /// wizard runs unrestricted: every "Allow" option is on and every other option off.
    /// </summary>
    public partial class SiteLicenseConfig
    {
        private static string GetSiteSetting(string name)
        {
            return BackupConfig.Instance.ReadConfigSetting(Path.Combine(Logging.GetAppPath(), mSiteLicenseName), name);
        }

        private static bool GetSiteBool(string name, bool defaultValue)
        {
            string value = GetSiteSetting(name);
            return value == null ? defaultValue : value == "1";
        }

        // What the install wizard may show
        public bool AllowTargetDuringInstall { get { return GetSiteBool("AllowTargetDuringInstall", true); } }
        public bool AllowOptionsDuringInstall { get { return GetSiteBool("AllowOptionsDuringInstall", true); } }
        public bool AllowExtraDriveDuringInstall { get { return GetSiteBool("AllowExtraDriveDuringInstall", true); } }
        public bool AllowDataBackupDuringInstall { get { return GetSiteBool("AllowDataBackupDuringInstall", true); } }
        public bool AllowVhdsDuringInstall { get { return GetSiteBool("AllowVhdsDuringInstall", true); } }

        // Options the site sets for every installation
        public bool OptionMinimalBootDevice { get { return GetSiteBool("OptionMinimalBootDevice", false); } }
        public bool OptionBootMenu { get { return GetSiteBool("OptionBootMenu", false); } }

        // BitLocker: offered, password generated, or the site's password (encrypted)
        public bool AllowBitLocker { get { return GetSiteBool("AllowBitLocker", false); } }
        public bool BitLockerAutoGenerate { get { return GetSiteBool("BitLockerAutoGenerate", false); } }
        public string EncryptedPassword { get { return GetSiteSetting("EncryptedPassword") ?? string.Empty; } }

        /// <summary>
        /// Folders the site leaves out of every system backup, ";"-separated in the file.
        /// </summary>
        public IEnumerable<string> SiteExclusions
        {
            get
            {
                string value = GetSiteSetting("SiteExclusions") ?? string.Empty;
                return value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
