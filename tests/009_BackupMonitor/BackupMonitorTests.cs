/*
 * Checks the service's answers to the monitor's pipe requests for the safe mode toggle, the
 * open-files check and a disk offline request. It then checks the BackupUtilities pieces the
 * monitor reads for itself: a partition layout file, the queue limit setting and the days since
 * the last backup. Each pipe test starts its own server and ends it with Stop. The other tests
 * write through Logging's paths and the shared BackupConfig.Instance.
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
    // The monitor's (009) pipe jobs against the real service; in the service tests' class, so no two
    // services hold the service pipe at once.
    public partial class BackupServerTests
    {
        [Fact]
        public void SafeModeToggleOfTheMonitorIsAnsweredAsFailedWithoutBcdedit()
        {
            // No bcdedit is available here, so the toggle is expected to fail.
            Process server = StartServer(LicenceStepHome(30));
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);

            // what ToggleSafeModeCommand sends from the Windows boot menu with safe mode off
            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.ToggleSafeMode, message = "/W /R /Y /MENU Backup Suite /TARGET 0x12345678" });
            // the monitor reads the first character: "0" succeeded, anything else failed
            Assert.Equal("1", Reply(replies, PipeServer.MessageFlag.ToggleSafeModeDone).message.Substring(0, 1));
            Stop(client, server);
        }

        [Fact]
        public void RansomwareToggleGetsTheOpenFilesAnswerAndTheTargetReplyThatReenablesThePanel()
        {
            Process server = StartServer(LicenceStepHome(30));
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);

            // The answer is checked only for its leading NO and for the echoed /P MONITOR part of
            // the request.
            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.ChkOpenHandlesMonitor, message = "/D EF /P MONITOR" });
            string answer = Reply(replies, PipeServer.MessageFlag.CheckForOpenHandlesDone).message;
            Assert.Contains("/P MONITOR", answer);
            Assert.StartsWith("NO", answer);

            // the offline request for a disk the service does not list is answered "-1"
            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.SetDiskOffline, message = "/L 1 /D 0x0BADF00D" });
            Assert.Equal("-1", Reply(replies, PipeServer.MessageFlag.CommandBackupTargetDone).message);
            Stop(client, server);
        }
    }
}

namespace Tests.BackupMonitorTests
{
    public class BackupMonitorTests
    {
        [Fact]
        public void PartitionsAreReadFromTheLayoutFileTheSettingsWrite()
        {
            const string sig = "0x0A0B0C0D";
            // Lengths and GPT attributes are hex text; partition 1 has a blank letter and the
            // maintenance flag, and partition 2 has letter E.
            File.WriteAllText(Logging.GetPartitionListPath(sig), "<device><signature>" + sig + "</signature>" +
                "<partition><partionnumber>1</partionnumber><length>0x0000000000000800</length><maintenance>1</maintenance><partitionletter> </partitionletter><gptattrib>0x0000000000000000</gptattrib></partition>" +
                "<partition><partionnumber>2</partionnumber><length>0x0000000000100000</length><maintenance>0</maintenance><partitionletter>E</partitionletter><gptattrib>0x8000000000000001</gptattrib></partition>" +
                "</device>");

            // PartitionList finds the layout file from the signature alone; no second argument is
            // given.
            var partitions = new PartitionList(sig, null).GetDevicePartitions().ToList();

            Assert.Equal(2, partitions.Count);
            Assert.True(partitions[0].isMaintenance);
            // The text 0x0000000000000800 parses to 0x800.
            Assert.Equal(0x800UL, partitions[0].length);
            // A blank partitionletter comes back as a space, not as a missing letter.
            Assert.Equal(' ', partitions[0].driveLetter);
            Assert.False(partitions[1].isMaintenance);
            // Only the low bit of 0x8000000000000001 is checked.
            Assert.Equal(1UL, partitions[1].gptAttributes & 1);
            Assert.Equal('E', partitions[1].driveLetter);
        }

        [Fact]
        public void UpgradeFindsAQueueLimitOfZeroUnderTheNameTheMonitorReads()
        {
            // A limit of 0 is still written, as the text "0" under backupqueuelimit in the
            // software settings file.
            BackupConfig.Instance.ConfigBackupReadQueueLimit = 0;
            // the monitor's /UPGRADE test
            Assert.Equal("0", BackupConfig.Instance.ReadConfigSetting(Logging.GetSoftwareSettingsPath(), "backupqueuelimit"));
            // A nonzero value is then checked to round-trip through the setter and getter.
            BackupConfig.Instance.ConfigBackupReadQueueLimit = 5;
            Assert.Equal(5, BackupConfig.Instance.ConfigBackupReadQueueLimit);
        }

        [Fact]
        public void TooltipDaysCountFromTheLastBackupDateAndAreUnknownAfterAnUpgrade()
        {
            // A date five days back gives 5 elapsed days.
            BackupConfig.Instance.LastBackupDate = DateTime.Now.AddDays(-5).ToString();
            Assert.Equal(5, BackupConfig.Instance.ElapsedBackupDays);

            // what the monitor stores on a version mismatch
            BackupConfig.Instance.LastBackupDate = "new";
            // A date text that does not parse, such as "new", gives -1.
            Assert.Equal(-1, BackupConfig.Instance.ElapsedBackupDays);
        }
    }
}
