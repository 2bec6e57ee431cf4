namespace APIAccess
{
    /// <summary>
    /// Result of CheckSubscription.IsValidSubscription. The INSTALL_STATUS_* names (012) are the
    /// older names of the same results.
    /// </summary>
    public enum InstallStatus
    {
        Error,
        INSTALL_STATUS_KEY_VERIFY_ERROR = Error,
        NotInstalled,
        // A new activation was added to the licence
        Installed,
        INSTALL_STATUS_ADDED_SUCCESSFULLY = Installed,
        // The licence already holds this machine
        Reinstall,
        INSTALL_STATUS_OK = Reinstall,
        // This machine was added to an existing activation record
        LicenseUpdated,
        INSTALL_STATUS_COUNT_INCREMENTED_SUCCESSFULLY = LicenseUpdated,
        LicenseFull,
        INSTALL_STATUS_COUNT_EXCEEDED = LicenseFull,
        Pending,
        Cancelled,
        Deactivated
    }

    public enum HttpVerb
    {
        GET
    }
}
