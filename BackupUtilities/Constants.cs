namespace BackupUtilities
{
    // Win32 result codes of the backup engine
    public static class Constants
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_CANCELLED = 1223;
    }
}
