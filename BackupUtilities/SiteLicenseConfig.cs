using System;
using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// The options of a site (enterprise) licence, read once from the site-licence file beside
    /// the programs (same format as the settings file: one element per option). Without the
    /// file every option keeps its default. The file puts no site licence in force: only the
    /// licensing service grants one, and it can't be had here.
    /// </summary>
    public partial class SiteLicenseConfig
    {
        private static readonly Lazy<SiteLicenseConfig> mInstance = new Lazy<SiteLicenseConfig>(() => new SiteLicenseConfig());
        public static string mSiteLicenseName = "SiteLicense.xml";

        public static SiteLicenseConfig Instance
        {
            get { return mInstance.Value; }
        }

        // A site licence to that licensee; none is in force here (see SiteLicenseEnabled)
        public bool IsLicensedToZentevik { get { return false; } }
        // Folder where the recovery keys of encrypted backup drives are kept (encrypted)
        public string EncryptionKeyPath { get; private set; }

        private SiteLicenseConfig()
        {
            string path = Path.Combine(Logging.GetAppPath(), mSiteLicenseName);
            EncryptionKeyPath = BackupConfig.Instance.ReadConfigSetting(path, "EncryptionKeyPath") ?? string.Empty;
        }
    }
}
