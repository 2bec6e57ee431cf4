using System;
using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// The options of a site (enterprise) licence, read once from the site-licence file beside
    /// the programs (same format as the settings file: one element per option). Without the
    /// file no site licence is in force and every option keeps its default.
    /// </summary>
    public partial class SiteLicenseConfig
    {
        private static readonly Lazy<SiteLicenseConfig> mInstance = new Lazy<SiteLicenseConfig>(() => new SiteLicenseConfig());
        public static string mSiteLicenseName = "SiteLicense.xml";

        public static SiteLicenseConfig Instance
        {
            get { return mInstance.Value; }
        }

        public bool IsLicensedToZentevik { get; private set; }
        // Folder where the recovery keys of encrypted backup drives are kept (encrypted)
        public string EncryptionKeyPath { get; private set; }

        private SiteLicenseConfig()
        {
            string path = Path.Combine(Logging.GetAppPath(), mSiteLicenseName);
            string licensee = BackupConfig.Instance.ReadConfigSetting(path, "Licensee") ?? string.Empty;
            IsLicensedToZentevik = licensee.Equals("Zentevik", StringComparison.OrdinalIgnoreCase);
            EncryptionKeyPath = BackupConfig.Instance.ReadConfigSetting(path, "EncryptionKeyPath") ?? string.Empty;
        }
    }
}
