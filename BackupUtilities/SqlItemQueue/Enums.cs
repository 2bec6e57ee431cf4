using System;

namespace SqlItemQueue
{
    /// <summary>
    /// Which database a SQLite wrapper opens: one .db3 file per kind (Logging.GetSqlDatabasePath).
    /// The kinds are bits so that several can be named at once (PurgeSqlItemsInJob); where parts
    /// spell one database two ways, both names carry the same bit.
    /// </summary>
    [Flags]
    public enum SqlDatabaseType
    {
        // Items queued for the next scheduled (list) backup: the watcher queues changes here, the
        // list backup reads them, and a successful run purges them.
        BackupQueues = 0x1,
        BackupQueus = BackupQueues,
        Schedule = BackupQueues,
        BackupList = BackupQueues,
        History = 0x2,
        // Files the copy could not read: the shadow copy pass takes them again (the snapshot list)
        CollectedErrors = 0x4,
        Snapshot = CollectedErrors,
        CollectedErrorsShadow = 0x8,
        CollectedWatcher = 0x10,
        BackupReports = 0x20,
        BackupReport = BackupReports,
        File = 0x40,
        Pause = 0x80,
        Transaction = 0x100,
        Backup = 0x200,
        Errors = 0x400,
        Error = Errors,
        BackupHLink = 0x800,
        RealtimeHLink = 0x1000,
        RealtimeQueue = 0x2000,
        CloudBackup = 0x8000,
        All = 0xFFFF
    }

    /// <summary>
    /// What AccessDatabase does with an item. Names of the older and newer parts that mean the
    /// same operation share a value.
    /// </summary>
    public enum DatabaseAccessType
    {
        // Add or replace the item's row (Add, DB_ADD, DB_ACCESS, Error and the cloud forms)
        Insert,
        // Add the row only when the path is not stored yet
        Ignore,
        Error,
        // Queue a folder row and count the items already stored under it
        Queued,
        GetSourceItems = Queued,
        DB_ADD,
        Add = DB_ADD,
        DB_ACCESS,
        DB_REMOVE,
        UpdateSourceItems,
        SetSourceItems,
        InsertShadowCopyError
    }

    /// <summary>
    /// How GetSqlItem reads a page. None pages by offset; BootShadowCopy takes the rows out of the
    /// database as it hands them on, so the caller asks again from offset 0; QueueResults pages by
    /// offset in the order the rows were queued.
    /// </summary>
    public enum DatabaseAccessOptions
    {
        None,
        OpenOrCreate = None,
        BootShadowCopy,
        OpenReadOnly = BootShadowCopy,
        QueueResults,
        OpenOrCreateEorF = QueueResults
    }

    public enum DatabaseQueryOrder
    {
        // By path, so a folder comes before the items below it
        Normal,
        OrderByPath = Normal,
        ByNameAsc
    }

    /// <summary>
    /// Bits of SQLiteFileItem.Dir.
    /// </summary>
    [Flags]
    public enum DirectoryAttributes
    {
        Directory = 0x1,
        // The folder row carries its file specification, so its files need not be looked up
        FileSpecification = 0x2
    }
}
