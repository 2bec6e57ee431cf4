namespace BackupUtilities
{
    /// <summary>
    /// Named by the boot menu helpers (alias only); the OS facts are in OSVersionInfo.
    /// </summary>
    public static class OperatingSystem
    {
    }
}
