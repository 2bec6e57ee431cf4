namespace SqlItemQueue
{
    /// <summary>
    /// Which children a cloud-drive catalogue query returns: folders or files. The value is the
    /// SQLiteFiles.SourceTypes kind the rows carry.
    /// </summary>
    public enum CloudDriveDataTypes : ushort
    {
        Folders = (ushort)SQLiteFiles.SourceTypes.Directory,
        Directory = Folders,
        cdFolder = Folders,
        FolderData = Folders,
        Files = (ushort)SQLiteFiles.SourceTypes.File,
        File = Files,
        CloudFiles = Files,
        ItemData = Files
    }
}
