namespace BackupUtilities
{
    /// <summary>
    /// Win32 error codes the engines compare results with. The backup engine names the class
    /// Constants, the cloud engine Globals: one set of values under both names.
    /// </summary>
    public class Globals
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_DISK_FULL = 112;
        public const int ERROR_CANCELLED = 1223;
    }
}
