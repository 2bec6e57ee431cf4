using System;
using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// Whether a site licence is in force, as the licence agreement (012) asks.
    /// </summary>
    public partial class SiteLicenseConfig
    {
        // The site-licence file names a licensee
        public bool SiteLicenseEnabled
        {
            get { return !string.IsNullOrEmpty(BackupConfig.Instance.ReadConfigSetting(Path.Combine(Logging.GetAppPath(), mSiteLicenseName), "Licensee")); }
        }
    }
}
