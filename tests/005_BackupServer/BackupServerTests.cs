using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BackupUtilities;
using Xunit;

// Under Mono, test collections loading the same assemblies on parallel threads now and then get
// "Method has zero rva" for every test of a run: the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.BackupServerTests
{
    // One server at a time: every server opens the same service pipe.
    [Collection("BackupServer")]
    public partial class BackupServerTests
    {
        // A copy of the programs in a fresh folder with the state 012's trial path leaves: the
        // activation step passed (its setting) and the trial record, dated today, in the (Mono)
        // registry of the user the server runs as.
        internal static string LicenceStepHome(ulong trialDays)
        {
            string home = Path.Combine(Path.GetTempPath(), "srv" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "app"));
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (file.EndsWith(".dll") || file.EndsWith(".exe") || file.EndsWith(".config"))
                {
                    File.Copy(file, Path.Combine(home, "app", Path.GetFileName(file)));
                }
            }
            File.WriteAllText(Path.Combine(home, "app", Logging.mSoftwareSettingsName), "<Settings><ActivationCodeEntered>1</ActivationCodeEntered></Settings>");
            DateTime today = DateTime.Now;
            ulong code = (ulong)(today.Year - 2020) + ((ulong)today.Month << 4) + ((ulong)today.Day << 8);
            code = (code << 13) + code + (trialDays << 26);
            string key = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Privacy\" type=\"qword\">" + code + "</value></values>");
            return home;
        }

        static Process mLastServer;

        // A server that an earlier test left running (a failed test, a slow stop) would still hold
        // the service pipe and answer the next test's client: it is ended first.
        internal static Process StartServer(string home)
        {
            if (mLastServer != null && !mLastServer.HasExited)
            {
                mLastServer.Kill();
                mLastServer.WaitForExit(10000);
            }
            var info = new ProcessStartInfo("mono", "BackupServer.exe") { WorkingDirectory = Path.Combine(home, "app"), UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            mLastServer = Process.Start(info);
            return mLastServer;
        }

        internal static PipeServer.MessageStruct ToMessage(byte[] bytes)
        {
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            var message = (PipeServer.MessageStruct)Marshal.PtrToStructure(ptr, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(ptr);
            return message;
        }

        // A client of the service pipe, as the programs make one, connected once the server is up
        internal static PipeClient Connect(System.Collections.Concurrent.BlockingCollection<PipeServer.MessageStruct> replies)
        {
            var client = new PipeClient(PipeAccess.Service, Logging.LogFile.Options);
            client.MessageFromServer += bytes => replies.Add(ToMessage(bytes));
            for (int tries = 0; tries < 40 && !client.Connected; tries++)
            {
                Thread.Sleep(500);
                client.Connect();
            }
            return client;
        }

        // The first reply of that kind, skipping the service's other messages
        internal static PipeServer.MessageStruct Reply(System.Collections.Concurrent.BlockingCollection<PipeServer.MessageStruct> replies, PipeServer.MessageFlag id)
        {
            PipeServer.MessageStruct reply;
            while (replies.TryTake(out reply, 30000))
            {
                if (reply.id == id)
                {
                    return reply;
                }
            }
            throw new TimeoutException("no " + id);
        }

        // The next test's client must not reach a service that is still stopping
        internal static void Stop(PipeClient client, Process server)
        {
            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.StopAllServices, message = "" });
            if (!server.WaitForExit(20000))
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void MessageStructSurvivesMarshallingWithItsFlagFirst()
        {
            byte[] bytes = PipeServer.ToBytes(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.TargetStatus, message = "/L 0 /D 0x1234" });
            Assert.Equal((byte)PipeServer.MessageFlag.SetDiskOffline, bytes[0]);
            Assert.Equal("/L 0 /D 0x1234", ToMessage(bytes).message);
        }

        [Fact]
        public void ServerAnswersPipeMessagesAndStopsOnStopAllServices()
        {
            Process server = StartServer(LicenceStepHome(30));
            var client = new PipeClient(PipeAccess.Service, Logging.LogFile.Options);
            var replies = new System.Collections.Concurrent.BlockingCollection<PipeServer.MessageStruct>();
            client.MessageFromServer += bytes => replies.Add(ToMessage(bytes));
            for (int tries = 0; tries < 40 && !client.Connected; tries++)
            {
                Thread.Sleep(500);
                client.Connect();
            }
            Assert.NotEqual(0, client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.ToggleLogging, message = "1" }));
            PipeServer.MessageStruct reply;
            Assert.True(replies.TryTake(out reply, 10000));
            Assert.Equal(PipeServer.MessageFlag.ToggleLoggingDone, reply.id);
            Assert.Equal("1", reply.message);

            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.PauseBackup, message = "" });
            Assert.True(replies.TryTake(out reply, 10000));
            Assert.Equal(PipeServer.MessageFlag.BackupPaused1, reply.id);

            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.StopAllServices, message = "" });
            Assert.True(server.WaitForExit(20000));
            Assert.Equal(1, server.ExitCode);
        }

        [Fact]
        public void ExpiredTrialStopsTheServer()
        {
            Process server = StartServer(LicenceStepHome(0));
            Assert.True(server.WaitForExit(40000));
            Assert.Equal(1, server.ExitCode);
        }

        // A job as 008 saves it, its items naming their targets by GPT and MBR partition keys,
        // read by the server with a device list that holds both drives
        [Fact]
        public void JobsFileGivesTriggersLettersAndSystemExclusions()
        {
            const string sig = "12345678-aaaa-bbbb-cccc-1234567890ab";
            const string device = "<alternateid></alternateid><model>Disk</model><capacity>0</capacity><bytespersector>200</bytespersector><schedulestring></schedulestring><type>0</type><connected>1</connected>" +
                "<disabledevice>0</disabledevice><source>0</source><backup>1</backup><vhdhostcap>0</vhdhostcap></device>";
            File.WriteAllText(Logging.GetDeviceListPath(), "<devicelist><devicecount>2</devicecount><device><deviceid>\\\\.\\PHYSICALDRIVE1</deviceid><signature>" + sig + "</signature><driveletters>E</driveletters>" + device +
                "<device><deviceid>\\\\.\\PHYSICALDRIVE2</deviceid><signature>0x1A2B3C4D</signature><driveletters>F</driveletters>" + device + "</devicelist>");
            Guid job = Guid.NewGuid();
            File.WriteAllText(Logging.GetBackupJobsPath(), "<backupjobs><jobcount>1</jobcount><job><name>Docs</name><id>" + job + "</id><initialbackup>0</initialbackup><lastbackup> </lastbackup>" +
                "<sourcesignature>0</sourcesignature><targetsignature>" + sig + "-0</targetsignature><vhdsignature>0</vhdsignature><schedule><name>s</name><type>0x00000001</type>" +
                "<fullbackupmask>0x0</fullbackupmask><triggercount>2</triggercount><daily>14:30</daily><day31>01:05</day31></schedule>" +
                "<item><source>C:\\Docs\\</source><destin>" + sig + "-0\\Backups</destin></item><item><source>D:\\Pictures\\</source><destin>0x1A2B3C4D-0\\Backups</destin></item></job></backupjobs>");
            BackupConfig config = BackupConfig.Instance;
            config.ReadBackupJobs(false);
            config.CreateExclusionList(false);
            // the handlers re-read the jobs file; the system exclusions must stay
            config.ReadBackupJobs(false);
            new DeviceList(false, null).ConvertBackupJobItemsFromStringsToLetters();

            Assert.Equal((14 << 8) + 30, config[job].Schedule.triggers[0]);
            Assert.Equal((1 << 8) + 5, config[job].Schedule.triggers[38]);
            Assert.Equal("E:\\Backups", config[job].ItemArray[0].mDestPath);
            Assert.Equal("F:\\Backups", config[job].ItemArray[1].mDestPath);
            Assert.True(config[job].ItemArray[0].IsLetterAssignedToTarget && config[job].ItemArray[1].IsLetterAssignedToTarget);
            Assert.True(config[job].Exclusions.LookupExclusion("PAGEFILE.SYS", "C:\\PAGEFILE.SYS", false, true));
            Assert.True(config[job].Exclusions.LookupExclusion("a.zip", BackupUtilities.Shared.GetSpecialFolderPath.GetDownloadsFolder() + "\\a.zip", true, true));
            Assert.False(config[job].Exclusions.LookupExclusion("a.txt", "C:\\Docs\\a.txt", true, true));

            // the next run's version folder holds a folder per source drive, where RestoreData looks
            config[job].UpdateVersionTargetFolder(1);
            config.ReadBackupJobs(false);
            new DeviceList(false, null).ConvertBackupJobItemsFromStringsToLetters();
            Assert.Matches(@"^E:\\Backups\\\d{6}-\d{4}@~&" + System.Text.RegularExpressions.Regex.Escape(((ShortGuid)job).ToString()) + @"\\C$", config[job].ItemArray[0].mDestPath);
            bool isVersion = false;
            Assert.Equal("C:\\Docs\\a.txt", BackupUtil.RemoveVersionFolder(config[job].ItemArray[0].mDestPath + "\\Docs\\a.txt", ref isVersion));
        }

        // Purge after a successful run (ScheduledBackup): the version folders the engine recorded before
        // the run go whole, the version the job's items now point at stays with its records
        [Fact]
        public void PurgeAfterARunKeepsTheVersionOfTheRun()
        {
            Guid job = Guid.NewGuid();
            string sg = ((ShortGuid)job).ToString();
            string root = Path.Combine(Path.GetTempPath(), "bk" + sg) + "\\";
            string[] folders = { root + "230101-1000@~&" + sg, root + "230102-1000@~&" + sg, root + "230103-1000@~#" + sg };
            var versions = new SqlItemQueue.SQLiteFileVersions(sg, false, new Logging(Logging.LogFile.Backup));
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(folder + "\\C\\Docs");
                File.WriteAllText(folder + "\\C\\Docs\\a.txt", folder);
                versions.AccessVersions("C:\\Docs\\a.txt", folder + "\\C\\", SqlItemQueue.DatabaseAccessType.Insert);
            }
            File.WriteAllText(Logging.GetBackupJobsPath(), "<backupjobs><jobcount>1</jobcount><job><name>Docs</name><id>" + job + "</id><initialbackup>1</initialbackup><lastbackup> </lastbackup>" +
                "<sourcesignature>0</sourcesignature><targetsignature>0</targetsignature><vhdsignature>0</vhdsignature><schedule><name>s</name><type>0x00000001</type>" +
                "<fullbackupmask>0x0</fullbackupmask><triggercount>0</triggercount></schedule><item><source>C:\\Docs\\</source><destin>" + folders[2] + "\\C</destin></item></job></backupjobs>");
            BackupConfig.Instance.ReadBackupJobs(false);

            BackupConfig.Instance[job].PurgePreviousJobVersions();

            Assert.False(Directory.Exists(folders[0]) || Directory.Exists(folders[1]));
            Assert.Equal(folders[2], File.ReadAllText(folders[2] + "\\C\\Docs\\a.txt"));
            Assert.Equal(new[] { folders[2] + "\\C\\" }, versions.GetVersionFolders());
        }
    }
}
