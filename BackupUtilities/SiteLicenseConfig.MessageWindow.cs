using System;
using System.IO;

namespace BackupUtilities
{
    public partial class SiteLicenseConfig
    {
        /// <summary>
        /// A site licence is in force when the site-licence file names a licensee.
        /// </summary>
        public bool SiteLicenseEnabled
        {
            get { return !string.IsNullOrEmpty(BackupConfig.Instance.ReadConfigSetting(Path.Combine(Logging.GetAppPath(), mSiteLicenseName), "Licensee")); }
        }
    }
}
