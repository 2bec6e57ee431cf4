namespace RestoreData.TreeBrowser
{
    /// <summary>
    /// Node kinds of the restore-destination tree (TargetDisplayItem.NodeType).
    /// </summary>
    public class FolderViewModel
    {
        public enum BrowserNodeType
        {
            DriveFolder,
            NetworkServer,
            MyNetwork,
            NetworkShare,
            LogicalDrive
        }
    }
}
