/*
 * Sends the setup wizard's main-window pipe requests to a started service and checks that the
 * replies split into the fields the wizard reads. The test then calls BackupConfig directly for
 * the launch options exclusion file and for boot disk detection. WriteDataJob writes a job list
 * and a one-disk device list under home before StartServer is called. The launch tests then send
 * one message and wait on Reply for a given flag. The last two tests work on the shared
 * BackupConfig.Instance, so each depends on the order of its own calls.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BackupUtilities;
using Xunit;

namespace Tests.BackupServerTests
{
    // The setup wizard's (008) main-window pipe jobs against the real service; in the service
    // tests' class, so no two services hold the service pipe at once.
    public partial class BackupServerTests
    {
        // A data job of one folder in the server's folder, as the job list (BackupJobs.xml) holds it
        static Guid WriteDataJob(string home)
        {
            // Both files go into the app folder under home, beside the server's other files in
            // these tests.
            string app = Path.Combine(home, "app");
            // This signature ties the two files together: the job's targetsignature is the
            // signature followed by "-0", and the destination starts with the same prefix.
            const string sig = "12345678-aaaa-bbbb-cccc-1234567890ab";
            Directory.CreateDirectory(Path.Combine(home, "Docs"));
            File.WriteAllText(Path.Combine(home, "Docs", "a.txt"), "data");
            // One connected disk with letter E and backup set to 1; the system backup test
            // rewrites this flag to 0.
            File.WriteAllText(Path.Combine(app, Logging.mDeviceListName), "<devicelist><devicecount>1</devicecount><device><deviceid>\\\\.\\PHYSICALDRIVE1</deviceid><alternateid></alternateid><signature>" + sig +
                "</signature><model>Disk</model><driveletters>E</driveletters><capacity>0</capacity><bytespersector>200</bytespersector><schedulestring></schedulestring><type>0</type><connected>1</connected>" +
                "<disabledevice>0</disabledevice><source>0</source><backup>1</backup><vhdhostcap>0</vhdhostcap></device></devicelist>");
            Guid job = Guid.NewGuid();
            // Schedule type 0x00000001 with one daily trigger at 14:30, and initialbackup 0 marks
            // a job whose first backup has not run; the system test replaces this type text.
            File.WriteAllText(Path.Combine(app, "BackupJobs.xml"), "<backupjobs><jobcount>1</jobcount><job><name>Docs</name><id>" + job + "</id><initialbackup>0</initialbackup><lastbackup> </lastbackup>" +
                "<sourcesignature>0</sourcesignature><targetsignature>" + sig + "-0</targetsignature><vhdsignature>0</vhdsignature><schedule><name>s</name><type>0x00000001</type>" +
                "<fullbackupmask>0x0</fullbackupmask><triggercount>1</triggercount><daily>14:30</daily></schedule>" +
                "<item><source>" + Path.Combine(home, "Docs") + "/</source><destin>" + sig + "-0\\Backups</destin></item></job></backupjobs>");
            return job;
        }

        [Fact]
        public void LaunchBackupOfAJobIsShownStartedAndEndsWithTheResultsTheWizardParses()
        {
            string home = LicenceStepHome(30);
            Guid job = WriteDataJob(home);
            Process server = StartServer(home);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);
            // the service opens its pipe before it subscribes its handler
            Thread.Sleep(3000);

            // what LaunchIncrementalBackup sends for a job whose first backup is still to run
            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.INCREMENTAL_BACK_UP, message = "/GUID " + job + " /FULL" });

            // the in-progress page enables Pause on this notice
            Assert.Contains(job.ToString(), Reply(replies, PipeServer.MessageFlag.BackupRestoreReadyToStart).message);
            // DisplayBackupResultsPage: "files@folders@bytes@elapsed@MB per minute@status"
            string[] results = Reply(replies, PipeServer.MessageFlag.BackupComplete).message.Split('@');
            // The six fields must be present even when the copy cannot run on this platform.
            Assert.Equal(6, results.Length);
            // The status only has to parse as an integer; Convert.ToInt32 throws, and the test
            // fails, if it does not.
            Convert.ToInt32(results[5]);
            Stop(client, server);
        }

        // WaitingForBackup's LaunchBackup of a system job to a data vault still to be made, whose
        // backup drive isn't in the device list: the run fails and still ends with its results
        [Fact]
        public void ASystemBackupToANewDataVaultWithNoBackupDriveEndsWithTheResults()
        {
            string home = LicenceStepHome(30);
            Guid job = WriteDataJob(home);
            string jobs = Path.Combine(home, "app", "BackupJobs.xml");
            // The text replacement turns the job into the system kind and leaves the device list
            // with no backup drive, so the run cannot find a target.
            File.WriteAllText(jobs, File.ReadAllText(jobs).Replace("<type>0x00000001</type>", "<type>0x00000002</type>"));
            string devices = Path.Combine(home, "app", Logging.mDeviceListName);
            File.WriteAllText(devices, File.ReadAllText(devices).Replace("<backup>1</backup>", "<backup>0</backup>"));
            Process server = StartServer(home);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);
            Thread.Sleep(3000);

            // /SYS asks for a system backup and /VAULT for a new data vault to be made.
            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.LaunchBackup, message = "/GUID " + job + " /SYS  /VAULT" });

            string[] results = Reply(replies, PipeServer.MessageFlag.BackupComplete).message.Split('@');
            // The run still ends with BackupComplete, and a nonzero status in the sixth field
            // marks it as failed.
            Assert.NotEqual(0, Convert.ToInt32(results[5]));
            Stop(client, server);
        }

        [Fact]
        public void TheLaunchOptionsExclusionChoiceOutlivesTheServicesOwnUntilItsFileIsDeleted()
        {
            Guid job = Guid.NewGuid();
            // No server runs here: the job list is written at Logging's own path and read through
            // the shared BackupConfig.
            File.WriteAllText(Logging.GetBackupJobsPath(), "<backupjobs><jobcount>1</jobcount><job><name>Docs</name><id>" + job + "</id><initialbackup>0</initialbackup><lastbackup> </lastbackup>" +
                "<sourcesignature>0</sourcesignature><targetsignature>0</targetsignature><vhdsignature>0</vhdsignature><schedule><name>s</name><type>0x00000001</type>" +
                "<fullbackupmask>0x0</fullbackupmask><triggercount>0</triggercount></schedule><item><source>C:\\Docs\\</source><destin>E:\\Backups</destin></item></job></backupjobs>");
            BackupConfig config = BackupConfig.Instance;
            config.ReadBackupJobs(false);

            // CtrlLaunchOptions.chkExcludeData_Click, then the service's own folders-only list
            config.CreateExclusionList(dirOnly: false);
            // The folders-only list written second must not replace the full list from the first
            // call: after the jobs are reread, PAGEFILE.SYS is still excluded.
            config.CreateExclusionList(dirOnly: true);
            config.ReadBackupJobs(false);
            Assert.True(config[job].Exclusions.LookupExclusion("PAGEFILE.SYS", "C:\\PAGEFILE.SYS", false, true));

            // unchecking the box deletes the file
            File.Delete(Logging.GetSmallDriveExclusionsPath());
            // Once the file is gone and the jobs are reread, PAGEFILE.SYS is no longer excluded,
            // while $RECYCLE.BIN stays excluded.
            config.ReadBackupJobs(false);
            Assert.False(config[job].Exclusions.LookupExclusion("PAGEFILE.SYS", "C:\\PAGEFILE.SYS", false, true));
            Assert.True(config[job].Exclusions.LookupExclusion("$RECYCLE.BIN", "C:\\$RECYCLE.BIN\\", false, true));
        }
    }
}

namespace Tests.BackupSettingsTests
{
    public class MainWindowTests
    {
        [Fact]
        public void TheFirstBootDiskIsKeptAndAStartFromAnotherDiskIsABackupDriveBoot()
        {
            BackupConfig config = BackupConfig.Instance;
            // BackupConfig.Instance is shared, so the stored signature is cleared first and the
            // first call below is seen as the first boot.
            config.OriginalBootSignature = string.Empty;

            // With nothing stored, the first signature seen becomes the original, and this boot is
            // not from a backup drive.
            config.CheckBootDriveStatus("0x11111111");
            Assert.Equal("0x11111111", config.OriginalBootSignature);
            Assert.False(config.IsBackupDriveBooted);

            // A different signature marks a boot from the backup drive and leaves the stored
            // original untouched.
            config.CheckBootDriveStatus("0x22222222");
            Assert.True(config.IsBackupDriveBooted);
            Assert.Equal("0x11111111", config.OriginalBootSignature);

            // Starting from the original disk again clears the flag.
            config.CheckBootDriveStatus("0x11111111");
            Assert.False(config.IsBackupDriveBooted);
        }
    }
}
