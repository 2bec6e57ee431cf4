namespace SqlItemQueue
{
    public partial class SQLiteFiles
    {
        /// <summary>
        /// Bits of SQLiteFileItem.Dir, as the cloud backup names them.
        /// </summary>
        public enum DirValues : byte
        {
            IsDirectory = 1,
            FullScan = 2
        }

        /// <summary>
        /// Kind of an item in the cloud-drive catalogue (SQLiteCloudDriveItem.Type).
        /// </summary>
        public enum SourceTypes : ushort
        {
            File = 1,
            Directory,
            Hardlink,
            MountPointFile,
            MountPointFolder,
            MountPointData,
            SymbolicLinkFile,
            SymbolicLinkFolder,
            SymbolicLinkData
        }
    }
}
