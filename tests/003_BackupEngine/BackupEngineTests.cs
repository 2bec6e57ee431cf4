/*
 * Exercises the backup engine's SQLite queues, its version records, its writer thread and the job
 * exclusions read from the jobs file. Each test makes its own job Guid, so rows left by earlier
 * tests in the shared databases do not change its counts. Data goes in through AccessDatabase,
 * Enqueue or a jobs file written to disk, and comes back through a callback or a query whose
 * result is asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BackupEngine;
using BackupUtilities;
using SqlItemQueue;
using Xunit;

namespace Tests.BackupEngine
{
    public class BackupEngineTests
    {
        /// <summary>
        /// One Backup log shared by every database and manager the tests create.
        /// </summary>
        private static readonly Logging mLog = new Logging(Logging.LogFile.Backup);

        /// <summary>
        /// Builds a queue row for a job in which only the path, the directory attribute and the
        /// size vary; the destination and time text stay fixed.
        /// </summary>
        private static SQLiteFileItem Row(Guid job, string path, int dir, ulong size)
        {
            return new SQLiteFileItem(null, path, dir, @"E:\Bk\", "now", size, job, 0, false, 0);
        }

        [Fact]
        public void GetSqlItemPagesRowsAndStopsOnCallbackCode()
        {
            Guid job = Guid.NewGuid();
            SQLiteFiles db = new SQLiteFiles(SqlDatabaseType.History, mLog);
            foreach (string name in new[] { "e", "a", "d", "b", "c" })
            {
                Assert.True(db.AccessDatabase(Row(job, @"C:\D\" + name, 0, 1), DatabaseAccessType.Insert));
            }
            List<string> seen = new List<string>();
            // The callback's return code is checked by GetSqlItem: 0 goes on, and any other value
            // stops the query and becomes its result.
            db.mCallback = (ref SQLiteFileItem item) => { seen.Add(item.Path); return item.Path.EndsWith("d") ? 1223 : 0; };
            int rows = 0;

            // Rows come back ordered by path, not by insert order. The first page, starting at 0
            // with 2 rows, is a and b; the next, starting at 2, is c and d. d returns 1223, so the
            // second call returns 1223 and e is never handed on.
            Assert.Equal(0, db.GetSqlItem(job, 0, 0, 2, DatabaseAccessOptions.None, DatabaseQueryOrder.Normal, ref rows));
            Assert.Equal(2, rows);
            Assert.Equal(1223, db.GetSqlItem(job, 0, 2, 2, DatabaseAccessOptions.None, DatabaseQueryOrder.Normal, ref rows));
            Assert.Equal(new[] { @"C:\D\a", @"C:\D\b", @"C:\D\c", @"C:\D\d" }, seen);
        }

        [Fact]
        public void BootShadowCopyTakesTheRowsItHandsOn()
        {
            Guid job = Guid.NewGuid();
            SQLiteFiles db = new SQLiteFiles(SqlDatabaseType.Snapshot, mLog);
            db.AccessDatabase(Row(job, @"C:\S\a", 0, 1), DatabaseAccessType.Error);
            db.AccessDatabase(Row(job, @"C:\S\b", 0, 1), DatabaseAccessType.Error);
            int count = 0;
            db.mCallback = (ref SQLiteFileItem item) => { count++; return 0; };
            int rows = 0;

            // With BootShadowCopy, rows handed to the callback are taken out of the database. The
            // first call hands on a and b, and the second finds none, which leaves count at 2 and
            // rows at 0.
            db.GetSqlItem(job, 0, 0, 500, DatabaseAccessOptions.BootShadowCopy, DatabaseQueryOrder.Normal, ref rows);
            db.GetSqlItem(job, 0, 0, 500, DatabaseAccessOptions.BootShadowCopy, DatabaseQueryOrder.Normal, ref rows);

            Assert.Equal(2, count);
            Assert.Equal(0, rows);
        }

        [Fact]
        public void CopyFailuresAreTheShadowCopyErrorList()
        {
            // A file the copy could not read is recorded as BackupObject does; the server's shadow pass reads it
            Guid job = Guid.NewGuid();
            // A fresh job has no recorded failures, so no shadow pass is needed yet.
            Assert.False(new global::BackupServer.ShadowCopy(job).IsShadowCopyNeeded());
            new SQLiteFiles(SqlDatabaseType.CollectedErrors, mLog).AccessDatabase(Row(job, @"C:\D\locked.db", 0, 5), DatabaseAccessType.Error, false);

            Assert.True(new global::BackupServer.ShadowCopy(job).IsShadowCopyNeeded());
        }

        [Fact]
        public void FileVersionsAreRecordedAndListed()
        {
            SQLiteFileVersions versions = new SQLiteFileVersions(((ShortGuid)Guid.NewGuid()).ToString(), false, mLog);
            // The engine records versions through this delegate, so the test calls it the way
            // BackupObject does.
            BackupObject.FileVersionDelegate record = versions.AccessVersions;

            Assert.True(record(@"C:\D\a.txt", @"E:\Bk\Data-1\", DatabaseAccessType.Insert));
            record(@"C:\D\b.txt", @"E:\Bk\Data-1\", DatabaseAccessType.Insert);
            // a.txt is recorded a second time in another folder. The listing holds each folder
            // once, in the order the folders were first recorded.
            record(@"C:\D\a.txt", @"E:\Bk\Data-2\", DatabaseAccessType.Insert);

            Assert.Equal(new List<string> { @"E:\Bk\Data-1\", @"E:\Bk\Data-2\" }, versions.GetVersionFolders());
        }

        [Fact]
        public void IncrementalTotalsCountTheQueuedItems()
        {
            Guid job = Guid.NewGuid();
            SQLiteFiles queue = new SQLiteFiles(SqlDatabaseType.BackupQueues, mLog);
            queue.AccessDatabase(Row(job, @"C:\Q\a", 0, 100), DatabaseAccessType.DB_ACCESS);
            queue.AccessDatabase(Row(job, @"C:\Q\b", 0, 23), DatabaseAccessType.DB_ACCESS);
            queue.AccessDatabase(Row(job, @"C:\Q\sub", (int)DirectoryAttributes.Directory, 0), DatabaseAccessType.DB_ACCESS);

            // The totals are 2 files, 1 folder and 100 + 23 = 123 bytes; the folder's size of 0
            // adds nothing.
            Assert.Equal("/T 2 1 123", BackupObject.Instance.QueryIncrementalBackupTotals(job));
        }

        [Fact]
        public void WriterKeepsTheOrderOfFilesAndPieces()
        {
            FileBackupItemManager manager = new FileBackupItemManager(mLog);
            List<string> written = new List<string>();
            manager.mBackupQueueFileCallback = file => { written.Add(file.FullDstName + file.PieceType); return 0; };
            Task writer = manager.LaunchWriteThread(true);

            // The pieces of one file must reach the callback in order. Every Enqueue returns 0
            // while the callback has returned no error.
            foreach (FilePieceType piece in new[] { FilePieceType.FirstPiece, FilePieceType.Piece, FilePieceType.Piece, FilePieceType.LastPiece })
            {
                Assert.Equal(0, manager.mBackupItemQueue.Enqueue(new FileQueueItem { FullDstName = "a", PieceType = piece }));
            }
            manager.mBackupItemQueue.Enqueue(new FileQueueItem { FullDstName = "b", PieceType = FilePieceType.SmallFile });
            // Setting Complete lets the writer end once the queue is empty. The 10-second wait
            // turns a hung writer into a failed test.
            manager.mBackupItemQueue.Complete = true;

            Assert.True(writer.Wait(10000));
            Assert.Equal(new[] { "aFirstPiece", "aPiece", "aPiece", "aLastPiece", "bSmallFile" }, written);
        }

        [Fact]
        public void WriterErrorIsHandedBackToEnqueue()
        {
            FileBackupItemManager manager = new FileBackupItemManager(mLog);
            int calls = 0;
            // Code 5 does not stop the writer, because "full" is still written. Its code 112 is
            // then kept for the producer.
            manager.mBackupQueueFileCallback = file => { calls++; return file.FullDstName == "full" ? 112 : 5; };
            Task writer = manager.LaunchWriteThread(false);

            manager.mBackupItemQueue.Enqueue(new FileQueueItem { FullDstName = "denied" });
            manager.mBackupItemQueue.Enqueue(new FileQueueItem { FullDstName = "full" });
            manager.mBackupItemQueue.Complete = true;
            Assert.True(writer.Wait(10000));

            // After the writer has ended, Enqueue returns the 112 it kept, and "later" never
            // reaches the callback, since calls stays at 2.
            Assert.Equal(112, manager.mBackupItemQueue.Enqueue(new FileQueueItem { FullDstName = "later" }));
            Assert.Equal(2, calls);
        }

        [Theory]
        [InlineData("TEMP", @"C:\TEMP\", false, true)]
        [InlineData("SUB", @"C:\DATA\SUB\", false, true)]
        [InlineData("a.tmp", @"c:\data\a.tmp", false, true)]
        [InlineData("a.txt", @"c:\data\a.txt", false, false)]
        [InlineData("x.txt", @"c:\temp\deep\er\x.txt", true, true)]
        [InlineData("x.txt", @"c:\temp\deep\er\x.txt", false, false)]
        public void JobExclusionsFromTheJobsFile(string name, string path, bool checkParents, bool excluded)
        {
            Guid job = Guid.NewGuid();
            // The patterns cover a folder with a trailing backslash, a wildcard within C:\DATA, a
            // folder given without a backslash, and a wildcard at the root of C:.
            File.WriteAllText(Logging.GetBackupJobsPath(), "<backupjobs><jobcount>1</jobcount><job><name>Data</name><id>" + job + "</id><initialbackup>-1</initialbackup>" +
                "<lastbackup> </lastbackup><itemcount>1</itemcount><sysexcludecount>0</sysexcludecount><dataexcludecount>3</dataexcludecount>" +
                "<sourcesignature>0</sourcesignature><targetsignature>0x12345678</targetsignature><vhdsignature>0</vhdsignature><schedule><name>Job</name>" +
                "<type>0x00000002</type><fullbackupmask>0</fullbackupmask><triggercount>0</triggercount></schedule>" +
                @"<item><source>C:\*</source><destin>E:\Bk</destin></item><dataexclusions><path>C:\TEMP\</path><path>C:\DATA\*.TMP</path>" +
                @"<path>C:\DATA\SUB</path><path>C:\*.BAK</path></dataexclusions></job></backupjobs>");
            BackupConfig.Instance.ReadBackupJobs(false);
            BackupConfig.JobData data = BackupConfig.Instance[job];

            // Schedule type 0x00000002 marks the job as a system backup.
            Assert.True(data.Schedule.IsSystemBackup);
            Assert.Equal(@"E:\Bk", data.ItemArray[0].mDestPath);
            // Matching ignores case, since a.tmp is caught by *.TMP. A file deeper inside C:\TEMP
            // is caught only when checkParents asks for its parent folders to be checked.
            Assert.Equal(excluded, data.Exclusions.LookupExclusion(name, path, checkParents, true));
            // Clearing mJes and looking up a name that matches no pattern makes LookupExclusion
            // build the exclusion set again.
            data.Exclusions.mJes = null;
            data.Exclusions.LookupExclusion("%^&#$", @"C:\DATA%^&#$", false, true);
            // The rebuilt lookup applies C:\*.BAK to a file one folder below C:\, so OLD.BAK in
            // C:\DATA is excluded.
            Assert.True(data.Exclusions.mJes.mExcludeLookup(@"C:\DATA\OLD.BAK", data.Exclusions.mJes.mExclusionFile));
        }
    }
}
