namespace BackupSettings.Dialogs
{
    /// <summary>
    /// How the time selector was closed (TimeSelector.mReturn); calendardate reads 0 as
    /// unchanged (also a window closed without a button), 1 as the time set and 2 as removed.
    /// </summary>
    public enum Returns
    {
        Cancel,
        Ok,
        Remove
    }
}
