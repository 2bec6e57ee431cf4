/*
 * Builds a small cloud catalogue in a temporary SQLite file and checks the lookups over it. A path
 * resolves to a folder id, and an id resolves back to its full path. The test also reads a
 * folder's children through mCallback, its file totals and attributes, and one file's size. The
 * top folder is stored by its full path under parent "0", and the folders and files below it by
 * name alone, and the path lookups are checked against that layout.
 */
using System.Collections.Generic;
using System.IO;
using BackupUtilities;
using SqlItemQueue;
using Xunit;

namespace Tests.CloudBackupEngine
{
    public class SQLiteCloudDriveTests
    {
        private static readonly ushort Folder = (ushort)SQLiteFiles.SourceTypes.Directory;
        private static readonly ushort File = (ushort)SQLiteFiles.SourceTypes.File;

        [Fact]
        public void StoresAndWalksAFolderTree()
        {
            string db = Path.GetTempFileName();
            var cloud = new SQLiteCloudDrive(db, new Logging(Logging.LogFile.CloudBackup));
            // As the upload records them: the top folder by its full path under "0", the rest by name.
            cloud.AccessDatabase(new SQLiteCloudDriveItem("1", "0", @"C:\Data", Folder, 16, 0, 0, 0, 0), DatabaseAccessType.SetSourceItems);
            // The fifth constructor value is the attributes (16 and 18 for folders, 32 for files)
            // and the sixth is the size, as the totals below show.
            cloud.AccessDatabase(new SQLiteCloudDriveItem("2", "1", "Sub", Folder, 18, 0, 0, 0, 0), DatabaseAccessType.SetSourceItems);
            cloud.AccessDatabase(new SQLiteCloudDriveItem("f1", "2", "b.txt", File, 32, 5, 0, 0, 0), DatabaseAccessType.SetSourceItems);
            cloud.AccessDatabase(new SQLiteCloudDriveItem("f2", "2", "a.txt", File, 32, 7, 0, 0, 0), DatabaseAccessType.SetSourceItems);

            string parentId = null;
            // The path resolves to the id of its deepest stored folder, "2" here.
            cloud.GetSqlParentId(@"C:\Data\Sub", @"C:\", "0", ref parentId);
            Assert.Equal("2", parentId);
            // A path with no stored folder sets the id to an empty string, not null.
            cloud.GetSqlParentId(@"C:\Other", @"C:\", "0", ref parentId);
            Assert.Equal(string.Empty, parentId);

            string path = null;
            // The full path of f2 joins the names along its parent chain: C:\Data, then Sub, then
            // a.txt.
            cloud.GetSqlParentPath("f2", File, ref path);
            Assert.Equal(@"C:\Data\Sub\a.txt", path);

            var names = new List<string>();
            int count = 0;
            cloud.mCallback = (item, database) => { names.Add(item.FileName + "@" + database); return 0; };
            // Each child goes to mCallback with the database path, and OrderByPath puts a.txt
            // ahead of b.txt although b.txt was stored first.
            cloud.GetFolderChildItems("2", (ushort)CloudDriveDataTypes.Files, DatabaseQueryOrder.OrderByPath, ref count);
            Assert.Equal(new[] { "a.txt@" + db, "b.txt@" + db }, names);
            // Folder "1" holds only Sub, so the count comes back as 1.
            cloud.GetFolderChildItems("1", (ushort)CloudDriveDataTypes.Folders, DatabaseQueryOrder.OrderByPath, ref count);
            Assert.Equal(1, count);

            ulong files = 0, bytes = 0;
            uint attributes = 0;
            cloud.GetFileSizeTotalForFolder("2", (ushort)CloudDriveDataTypes.ItemData, ref files, ref bytes);
            cloud.GetFolderAttributes("2", (ushort)CloudDriveDataTypes.FolderData, ref attributes);
            // The two files of 5 and 7 bytes make 12, 18 is folder "2"'s own attribute value, and
            // f2 alone is 7 bytes.
            Assert.Equal(new ulong[] { 2, 12, 18, 7 }, new ulong[] { files, bytes, attributes, cloud.GetSqlCloudFileSize("f2") });
            System.IO.File.Delete(db);
        }
    }
}
