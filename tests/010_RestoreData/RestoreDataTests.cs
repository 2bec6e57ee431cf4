using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BackupUtilities;
using Xunit;

namespace Tests.BackupServerTests
{
    // The restore window's (010) restore job run by the real service; in the service tests' class,
    // so no two services hold the service pipe at once.
    public partial class BackupServerTests
    {
        // The restore job as the restore window writes it (BackupJobs.CreateRestoreJob): one item
        // with a source and destination pair per restore item, then cloudid and delete
        static void WriteRestoreJob(string app, string[] pairs, string cloudId = null, bool delete = false)
        {
            string xml = "<restore><item>";
            for (int i = 0; i < pairs.Length; i += 2)
                xml += "<source>" + pairs[i] + "</source><destin>" + pairs[i + 1] + "</destin>";
            if (cloudId != null)
                xml += "<cloudid>" + cloudId + "</cloudid>";
            if (delete)
                xml += "<delete>1</delete>";
            File.WriteAllText(Path.Combine(app, Logging.mRestoreJobName), xml + "</item></restore>");
        }

        // Sends the program's message and waits for the reply it reads when the job has run
        static void RunRestoreJob(PipeClient client, BlockingCollection<PipeServer.MessageStruct> replies, PipeServer.MessageFlag flag)
        {
            Assert.NotEqual(0, client.SendMessage(new PipeServer.MessageStruct { id = flag, message = "" }));
            PipeServer.MessageStruct reply;
            do
            {
                Assert.True(replies.TryTake(out reply, 30000));
            }
            while (reply.id != PipeServer.MessageFlag.RestoreComplete);
        }

        [Fact]
        public void ServerRunsTheRestoreJobOfTheRestoreWindow()
        {
            string home = LicenceStepHome(30);
            string app = Path.Combine(home, "app");
            string store = Path.Combine(app, "CloudStore");
            string outFolder = Path.Combine(home, "out");
            Directory.CreateDirectory(store);
            Directory.CreateDirectory(Path.Combine(home, "backup", "Docs"));
            File.WriteAllText(Path.Combine(home, "backup", "Docs", "b.txt"), "folder");
            File.WriteAllText(Path.Combine(home, "backup", "a.txt"), "file");
            // A file in the cloud store stand-in, as its upload leaves it: named by its id
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(store, id), "cloud");

            Process server = StartServer(home);
            var client = new PipeClient(PipeAccess.Service, Logging.LogFile.Options);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            client.MessageFromServer += bytes => replies.Add(ToMessage(bytes));
            try
            {
                for (int tries = 0; tries < 40 && !client.Connected; tries++)
                {
                    Thread.Sleep(500);
                    client.Connect();
                }

                // A local file to a folder and a local folder (ending in '\') to a folder: the job
                // is read and run to its end (the copy itself goes through AlphaFS, Windows only)
                WriteRestoreJob(app, new[] { home + "\\backup\\a.txt", home + "\\out\\", home + "\\backup\\Docs\\", home + "\\out\\" });
                RunRestoreJob(client, replies, PipeServer.MessageFlag.RestoreData);

                // A cloud file ("<id>\<catalogue>") comes from the store to the full destination path
                WriteRestoreJob(app, new[] { id + "\\C:\\cat.db3", home + "\\out\\a.txt" }, id);
                RunRestoreJob(client, replies, PipeServer.MessageFlag.RestoreData);
                Assert.Equal("cloud", File.ReadAllText(Path.Combine(outFolder, "a.txt")));

                // Delete from the backup: the file view's DeleteFile message runs the same job with
                // delete, and the file leaves the store
                WriteRestoreJob(app, new[] { home + "\\backup\\a.txt", "N/A" }, id, true);
                RunRestoreJob(client, replies, PipeServer.MessageFlag.DeleteFile);
                Assert.False(File.Exists(Path.Combine(store, id)));
            }
            finally
            {
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.StopAllServices, message = "" });
                if (!server.WaitForExit(20000))
                    server.Kill();
            }
        }
    }
}

namespace Tests.RestoreData
{
    public class RestoreDataTests
    {
        // A file of a backup version is restored to its original place, and its other versions
        // come from the job's versions database in the same form as the version it was found in
        [Fact]
        public void VersionPathsGiveTheOriginalPlaceAndTheFileVersions()
        {
            bool isVersion = false;
            Assert.Equal("C:\\Users\\a.txt", BackupUtil.RemoveVersionFolder("E:\\Backups\\230102-1530@~#\\C\\Users\\a.txt", ref isVersion));
            Assert.True(isVersion);
            Assert.Equal("C:\\Users\\a.txt", BackupUtil.RemoveVersionFolder("C:\\Users\\a.txt", ref isVersion));
            Assert.False(isVersion);

            string job = ((ShortGuid)Guid.NewGuid()).ToString();
            var versions = new SqlItemQueue.SQLiteFileVersions(job, false, new Logging(Logging.LogFile.Restore));
            try
            {
                versions.AccessVersions("C:\\Users\\a.txt", "E:\\Backups\\230102-1530@~#\\C", SqlItemQueue.DatabaseAccessType.Insert);
                versions.AccessVersions("C:\\Users\\b.txt", "E:\\Backups\\230103-1530@~&\\C", SqlItemQueue.DatabaseAccessType.Insert);
                versions.AccessVersions("C:\\Users\\a.txt", "E:\\Backups\\230104-1530@~&\\C", SqlItemQueue.DatabaseAccessType.Insert);
                versions.AccessVersions("C:\\Users\\a.txt", "F:\\Other\\230105-1530@~&\\C", SqlItemQueue.DatabaseAccessType.Insert);
                Assert.Equal(new[] { "E:\\Backups\\230102-1530@~#\\C\\", "E:\\Backups\\230104-1530@~&\\C\\" },
                    versions.GetFileVersions("C:\\Users\\a.txt", "E:\\Backups\\230104-1530@~&\\C\\"));
            }
            finally
            {
                File.Delete(Logging.GetVersionsDatabasePath(job));
            }
        }
    }
}
