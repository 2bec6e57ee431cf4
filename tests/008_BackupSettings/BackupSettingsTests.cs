/*
 * Runs the setup wizard's pipe messages against a real service process, and checks two BackupUtil
 * helpers that need no service. Each server test gets a home folder from LicenceStepHome and
 * writes XML files into its app folder. It then starts the server, connects a PipeClient whose
 * replies collect in a BlockingCollection, sends messages, and reads the reply carrying an
 * expected flag. Stop always runs in a finally block. The server tests sit in the shared partial
 * BackupServerTests class, and BackupSettingsTests runs on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BackupUtilities;
using Xunit;

namespace Tests.BackupServerTests
{
    // The setup wizard's (008) pipe jobs against the real service; in the service tests' class, so
    // no two services hold the service pipe at once.
    public partial class BackupServerTests
    {
        /// <summary>
        /// Four messages go down one pipe in the order the job list sends them, and only the reply
        /// to the last one, CreateSchedule, is awaited; that reply arriving is what the test takes
        /// as proof the earlier three were handled.
        /// </summary>
        [Fact]
        public void JobSavedThenRemovedIsHandledInOrderUpToTheScheduleRemoval()
        {
            string home = LicenceStepHome(30);
            // One GUID ties the job file to the /GUID argument of every message below.
            Guid job = Guid.NewGuid();
            // A single job with one source and destination item and a schedule with no triggers,
            // written before the server starts.
            File.WriteAllText(Path.Combine(home, "app", "BackupJobs.xml"), "<backupjobs><jobcount>1</jobcount><job><name>Docs</name><id>" + job + "</id><initialbackup>0</initialbackup>" +
                "<lastbackup> </lastbackup><itemcount>1</itemcount><sysexcludecount>0</sysexcludecount><dataexcludecount>0</dataexcludecount><sourcesignature>0</sourcesignature>" +
                "<targetsignature>0x12345678</targetsignature><vhdsignature>0</vhdsignature><schedule><name>s</name><type>0x00000002</type><fullbackupmask>0</fullbackupmask>" +
                "<triggercount>0</triggercount></schedule><item><source>C:\\Docs\\</source><destin>E:\\Backups</destin></item></job></backupjobs>");
            Process server = StartServer(home);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);
            try
            {
                // BackupJobs.ServerUpdateJob after the job browser saved the job
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.UpdateBackupJobsFromExtList, message = "/GUID " + job + " /READJOBLISTONLY" });
                // CtrlBackupJobList.btnRemove_Click: the versions, then the schedule; BackupJobRepository.RemoveUnusedJobs: the purge
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.PurgeDataBackupFolders, message = "/GUID " + job });
                // /PURGE goes with the delete, after the separate PurgeDataBackupFolders message
                // for the same job.
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.FM9_DeleteBackupJob, message = "/PURGE /GUID " + job });
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.CreateSchedule, message = "/GUID " + job + " /R" });

                // Only the non-null message of the CreateSchedule1 reply is checked, not its
                // content.
                Assert.NotNull(Reply(replies, PipeServer.MessageFlag.CreateSchedule1).message);
            }
            finally
            {
                // Stopping in finally frees the service pipe even when an assertion fails, so the
                // next test in the class can start its own service.
                Stop(client, server);
            }
        }

        // CtrlFormatter's partition request for a drive the service can't reach: the wizard reads
        // the failure in its BackupComplete branch
        [Fact]
        public void AFailedPartitionReachesTheWizardAsBackupComplete()
        {
            string home = LicenceStepHome(30);
            Process server = StartServer(home);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);
            try
            {
                // A fresh GUID matches no job in the home folder, so the service has no drive to
                // partition; the message ends with a space after the GUID.
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.PartitionAndFormatDevice, message = "/GUID " + Guid.NewGuid() + " " });
                // The failure comes back on the BackupComplete flag with the text "partition
                // error", not on a partition-specific flag.
                Assert.Equal("partition error", Reply(replies, PipeServer.MessageFlag.BackupComplete).message);

                // the device library answers a job's drive with its failure code
                Guid job = WriteDataJob(home);
                // Every <source>0</source> in the device list becomes <source>1</source>, because
                // Replace changes all occurrences, not just the first.
                string devices = Path.Combine(home, "app", Logging.mDeviceListName);
                File.WriteAllText(devices, File.ReadAllText(devices).Replace("<source>0</source>", "<source>1</source>"));
                // This time the GUID names a real job, so the failure comes from the device
                // library's answer for that job's drive.
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.PartitionAndFormatDevice, message = "/GUID " + job + " " });
                Assert.Equal("partition error", Reply(replies, PipeServer.MessageFlag.BackupComplete).message);
            }
            finally
            {
                Stop(client, server);
            }
        }

        /// <summary>
        /// The VHD list claims an attached VHD whose file does not exist, so the service has to
        /// save a changed list.
        /// </summary>
        [Fact]
        public void VhdManagerGetsTheSourceSizesDoneAndTheVhdStatus()
        {
            string home = LicenceStepHome(30);
            // an attached VHD as the windows' VhdRepository wrote it; its file is gone, so the service saves the list
            File.WriteAllText(Path.Combine(home, "app", Logging.mVhdListName), "<vhdlist><vhdbootpath></vhdbootpath><vhd><vhdid>1</vhdid><name>Sys</name><root>E:\\</root>" +
                "<path>E:\\Vhd\\Sys.vhdx</path><date>2024-05-01 10:00:00</date><signature>0x12345678</signature><driveletters>F</driveletters><parent>E</parent><capacitystr>1 MB</capacitystr>" +
                "<capacity>0x0000000000100000</capacity><filetotal>12</filetotal><bytetotal>3456</bytetotal><bytespersector>4096</bytespersector><attached>1</attached></vhd></vhdlist>");
            Process server = StartServer(home);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);
            try
            {
                // CtrlVhdManager's constructor; MainWindow.MessageReceived goes on to InitializeVhdPage
                // on DefaultPartitionsDone, and reloads the device list only on "/NEWSIG"
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.GetExcludeSize, message = "/SRC" });
                // GetExcludeSize with /SRC is answered on DefaultPartitionsDone, and a reply
                // without "/NEWSIG" means the window keeps its device list.
                Assert.DoesNotContain("/NEWSIG", Reply(replies, PipeServer.MessageFlag.DefaultPartitionsDone).message);

                // InitializeVhdPage on a protected host; the answer refreshes the VHD list
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.StopVolumeMonitoring, message = "/GUID " + Guid.NewGuid() + " /UNLOCK" });
                // StopVolumeMonitoring with /UNLOCK is answered on UpdateVHDStatus.
                Assert.NotNull(Reply(replies, PipeServer.MessageFlag.UpdateVHDStatus).message);
                var vhd = new System.Xml.XmlDocument();
                // The list is reloaded from disk after the reply, so the checks see what the
                // service saved rather than what the test wrote.
                vhd.Load(Path.Combine(home, "app", Logging.mVhdListName));
                // The attached flag must no longer read "1".
                Assert.NotEqual("1", vhd.DocumentElement["vhd"]["attached"].InnerText);
                // The remaining fields must survive the save unchanged: driveletters F, parent E,
                // filetotal 12, bytetotal 3456 and bytespersector 4096, joined with spaces into "F
                // E 12 3456 4096".
                Assert.Equal("F E 12 3456 4096", string.Join(" ", new[] { "driveletters", "parent", "filetotal", "bytetotal", "bytespersector" }.Select(name => vhd.DocumentElement["vhd"][name].InnerText)));
            }
            finally
            {
                Stop(client, server);
            }
        }
    }
}

namespace Tests.BackupSettingsTests
{
    public class BackupSettingsTests
    {
        // DeviceRepository leaves cloud targets alone and rewrites the others to drive letters
        [Theory]
        [InlineData(@"E:\Backups", BackupUtil.TargetPathType.LOCAL)]
        [InlineData(@"0x1234ABCD000\Backups", BackupUtil.TargetPathType.LOCAL)]
        [InlineData(@"12345678-aaaa-bbbb-cccc-1234567890ab-0\Backups", BackupUtil.TargetPathType.LOCAL)]
        [InlineData(@"\\?\Volume{12345678-aaaa-bbbb-cccc-1234567890ab}\Backups", BackupUtil.TargetPathType.LOCAL)]
        [InlineData(@"\\nas\share\Backups", BackupUtil.TargetPathType.NETWORK)]
        [InlineData(@"D:\Images\system.ISO", BackupUtil.TargetPathType.ISO)]
        [InlineData("CloudProvider", BackupUtil.TargetPathType.CLOUD)]
        public void TargetTypeKeepsDeviceKeysLocal(string target, BackupUtil.TargetPathType type)
        {
            // A UNC share gives NETWORK and a path ending in ".ISO" gives ISO, while the hex, GUID
            // and volume forms all stay LOCAL.
            Assert.Equal(type, BackupUtil.BackupTargetType(target));
        }

        // ScanningForDataExclusion sizes the patterns and excludes each pattern's parent folder
        [Fact]
        public void TempExclusionPatternsEndInTheirFolders()
        {
            // false yields the wildcard patterns and true yields their folders, in the same order.
            var patterns = BackupUtil.GetExclusionList(false);
            var folders = BackupUtil.GetExclusionList(true);
            Assert.NotEmpty(patterns);
            // Equal counts let the loop pair each pattern with a folder by index.
            Assert.Equal(folders.Count, patterns.Count);
            for (int i = 0; i < patterns.Count; i++)
            {
                Assert.EndsWith(@"\*", patterns[i]);
                // The folder is the pattern cut at its last backslash, so a pattern such as C:\A\*
                // must pair with the folder C:\A.
                Assert.Equal(folders[i], patterns[i].Substring(0, patterns[i].LastIndexOf("\\")));
            }
        }
    }
}
