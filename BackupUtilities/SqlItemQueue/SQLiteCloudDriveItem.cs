namespace SqlItemQueue
{
    /// <summary>
    /// One folder or file of a cloud backup as the catalogue keeps it. Id is the cloud store's id
    /// of a file (a folder gets one made up by the backup); ParentId is the id of the folder it is
    /// in, "0" for the top folder of a backup, whose FileName is its full path. Times are ticks.
    /// </summary>
    public class SQLiteCloudDriveItem
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string FileName { get; set; }
        public ushort Type { get; set; }
        public uint Attributes { get; set; }
        public ulong FileSize { get; set; }
        public ulong CreationTime { get; set; }
        public ulong LastWriteTime { get; set; }
        public ulong LastAccessTime { get; set; }
        public string Permissions { get; set; } = string.Empty;

        public SQLiteCloudDriveItem(string id, string parentId, string fileName, ushort type, uint attributes, ulong fileSize, ulong creationTime, ulong lastWriteTime, ulong lastAccessTime)
        {
            Id = id;
            ParentId = parentId;
            FileName = fileName;
            Type = type;
            Attributes = attributes;
            FileSize = fileSize;
            CreationTime = creationTime;
            LastWriteTime = lastWriteTime;
            LastAccessTime = lastAccessTime;
        }
    }
}
