using System;
using System.IO;
using System.Runtime.InteropServices;
using BackupUtilities;
using CloudBackupEngine;
using SqlItemQueue;
using Xunit;

namespace Tests.CloudBackupEngine
{
    public class RestoreObjectTests : IDisposable
    {
        [DllImport("libc")]
        private static extern int unlink(string path);

        private readonly string mTemp = Path.Combine(Path.GetTempPath(), "rt" + Guid.NewGuid().ToString("N"));

        public RestoreObjectTests()
        {
            BackBlazeObject.mStorePath = Path.Combine(mTemp, "store");
            CloudBackupObject.Instance.AuthorizeAccount();
        }

        public void Dispose()
        {
            Directory.Delete(mTemp, true);
        }

        private string Upload(string name, string text)
        {
            string file = Path.Combine(mTemp, name);
            File.WriteAllText(file, text);
            return CloudBackupObject.Instance.bbo.UploadFile(file);
        }

        // The job as the restore window writes it: source and destination pairs in the first item
        private static void Restore(params string[] children)
        {
            string xml = "<restore><item>";
            for (int i = 0; i < children.Length; i += 2)
                xml += "<" + children[i] + ">" + children[i + 1] + "</" + children[i] + ">";
            File.WriteAllText(Logging.GetRestoreJobPath(), xml + "</item></restore>");
            RestoreObject.Instance.RestoreBackupData();
        }

        [Fact]
        public void SplitsCloudAndLocalItems()
        {
            string id = Upload("a.txt", "cloud");
            string store = Path.Combine(BackBlazeObject.mStorePath, id);
            // A path without a catalogue is a local file, copied by RestoreData (which needs Windows)
            Restore("source", mTemp + "\\a.txt", "destin", mTemp + "\\out\\");
            Assert.False(File.Exists(Path.Combine(mTemp, "out", "a.txt")));

            // "<id>\<catalogue>" is a cloud file: it comes from the store
            Restore("source", id + "\\C:\\cat.db3", "destin", mTemp + "\\out\\a.txt", "cloudid", id);
            Assert.Equal("cloud", File.ReadAllText(Path.Combine(mTemp, "out", "a.txt")));

            // With delete, the cloud file is removed from the store
            Restore("source", mTemp + "\\a.txt", "destin", "N/A", "cloudid", id, "delete", "true");
            Assert.False(File.Exists(store));
        }

        [Fact]
        public void CloudFolderRestoreWalksTheCatalogueToTheStore()
        {
            string db = "C:\\rt" + Guid.NewGuid().ToString("N") + ".db3";
            ushort folder = (ushort)SQLiteFiles.SourceTypes.Directory, file = (ushort)SQLiteFiles.SourceTypes.File;
            var cloud = new SQLiteCloudDrive(db, CloudBackupObject.mLog);
            cloud.AccessDatabase(new SQLiteCloudDriveItem("10", "0", "C:\\Data", folder, 16, 0, 0, 0, 0), DatabaseAccessType.SetSourceItems);
            cloud.AccessDatabase(new SQLiteCloudDriveItem("11", "10", "Sub", folder, 16, 0, 0, 0, 0), DatabaseAccessType.SetSourceItems);
            cloud.AccessDatabase(new SQLiteCloudDriveItem(Upload("x.txt", "top"), "10", "x.txt", file, 32, 3, 0, 0, 0), DatabaseAccessType.SetSourceItems);
            cloud.AccessDatabase(new SQLiteCloudDriveItem(Upload("y.txt", "sub"), "11", "y.txt", file, 32, 3, 0, 0, 0), DatabaseAccessType.SetSourceItems);
            try
            {
                // "\<id>\<catalogue>" is a cloud folder, restored into the destination folder
                Restore("source", "\\10\\" + db, "destin", mTemp + "\\Data", "cloudid", "0");
            }
            finally
            {
                // SQLite took the catalogue path as a file name in the current folder
                unlink(db);
            }
            Assert.Equal("top", File.ReadAllText(Path.Combine(mTemp, "Data", "x.txt")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(mTemp, "Data", "Sub", "y.txt")));
        }
    }
}
