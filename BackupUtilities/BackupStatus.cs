namespace BackupUtilities
{
    /// <summary>
    /// State shown by the backup monitor (009). The monitor stores only the states up to and including
    /// BackupDriveBooted, plus DriveRemoved, DriveNotFound and UpdateRequested; Ready, UsbDeviceConnected
    /// and SdDeviceConnected only raise its change notice. The upper-case names are the tray tooltip
    /// states its converters read.
    /// </summary>
    public enum BackupStatus
    {
        NoJobs,
        UnknownState,
        NotConnected,
        InitialState,
        ConnectedToServer,
        MainMenuOpen,
        BackupInProgress,
        RestoreInProgress,
        VerifyInProgress,
        VHDManagerInProgress,
        VersionError,
        RansomwareFileDetected,
        RansomwareProtection,
        VIRUS_SCAN,
        IDLE,
        IDLE_SHADOW_COPY,
        UPDATE_PARTITION,
        OFFLINE,
        DISCONNECTED,
        BackupDriveBooted,
        Ready,
        UsbDeviceConnected,
        SdDeviceConnected,
        DriveRemoved,
        DriveNotFound,
        UpdateRequested
    }
}
