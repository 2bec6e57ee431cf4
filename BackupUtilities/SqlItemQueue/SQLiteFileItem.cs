/*
 * Carries one row between the file databases and their callers as a plain property bag. The full
 * constructor copies its ten arguments into the ten properties in order. The empty one leaves
 * strings null, numbers zero, SetGuid Guid.Empty and CopyPermissions false, so a caller using it
 * must set each field the row needs.
 */
using System;

namespace SqlItemQueue
{
    /// <summary>
    /// One row of a file database. Path and BackupPath may carry "new?old" pairs for a rename.
    /// </summary>
    public class SQLiteFileItem
    {
        public string OldPath { get; set; }
        public string Path { get; set; }
        public int Dir { get; set; }
        public string BackupPath { get; set; }
        public string BackupDate { get; set; }
        public ulong Size { get; set; }
        public Guid SetGuid { get; set; }
        public int ItemNum { get; set; }
        public bool CopyPermissions { get; set; }
        public int Result { get; set; }

        public SQLiteFileItem()
        {
        }

        public SQLiteFileItem(string oldPath, string path, int dir, string backupPath, string backupDate, ulong size, Guid setGuid, int itemNum, bool copyPermissions, int result)
        {
            OldPath = oldPath;
            Path = path;
            Dir = dir;
            BackupPath = backupPath;
            BackupDate = backupDate;
            Size = size;
            SetGuid = setGuid;
            ItemNum = itemNum;
            CopyPermissions = copyPermissions;
            Result = result;
        }
    }
}
