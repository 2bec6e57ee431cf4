namespace SqlItemQueue
{
    public partial class SQLiteFiles
    {
        /// <summary>
        /// Bits of SQLiteFileItem.Dir (DirectoryAttributes), as the cloud backup names them.
        /// </summary>
        public enum DirValues : byte
        {
            IsDirectory = (byte)DirectoryAttributes.Directory,
            FullScan = (byte)DirectoryAttributes.FileSpecification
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
