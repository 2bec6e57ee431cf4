namespace BackupUtilities
{
    /// <summary>
    /// Results of a backup run.
    /// </summary>
    public static class PreBackup
    {
        public const int SUCCESS_COMPLETE = 0;
        public const int ERROR_OPERATION_CANCELLED_BY_USER = 1223;
        public const int ERROR_NO_DEVICE_CONNECTED = (int)ErrorCodes.NoDeviceConnected;
    }
}
