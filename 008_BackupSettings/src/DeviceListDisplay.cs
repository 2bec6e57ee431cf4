namespace BackupSettings
{
    /// <summary>
    /// Which devices the device page lists (CtrlBootTarget.ConfigureDeviceScreen): the source, the
    /// targets, the flash drives, or the targets with the source device left out or included.
    /// </summary>
    public enum DeviceListDisplay
    {
        Include,
        Exclude,
        ShowSourceDevice,
        ShowTargetDevice,
        ShowFlashDevice
    }
}
