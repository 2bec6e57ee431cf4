namespace BackupUtilities
{
    /// <summary>
    /// Results of a backup run.
    /// </summary>
    public static class PreBackup
    {
        public const int SUCCESS_COMPLETE = 0;
        public const int ERROR_OPERATION_CANCELLED_BY_USER = 1223;
        // Windows' ERROR_DEVICE_NOT_CONNECTED, which 008's results page shows as no device connected
        public const int ERROR_NO_DEVICE_CONNECTED = 1167;
    }
}
