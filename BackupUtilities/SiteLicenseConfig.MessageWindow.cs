namespace BackupUtilities
{
    public partial class SiteLicenseConfig
    {
        /// <summary>
        /// A site licence is granted by the licensing service, which can't be had here: no file,
        /// setting or start puts one in force.
        /// </summary>
        public bool SiteLicenseEnabled
        {
            get { return false; }
        }
    }
}
