namespace BackupSettings.Dialogs
{
    /// <summary>
    /// How the time selector was closed (TimeSelector.mReturn).
    /// </summary>
    public enum Returns
    {
        Ok,
        Remove,
        Cancel
    }
}
