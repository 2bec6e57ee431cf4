using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using BackupUtilities;
using Xunit;

namespace Tests.BackupServerTests
{
    // The launcher's (007) pipe jobs against the real service; in the service tests' class, so no
    // two services hold the service pipe at once.
    public partial class BackupServerTests
    {
        [Fact]
        public void SystemPageTotalsComeBackInTheFormTheLauncherParses()
        {
            Process server = StartServer(LicenceStepHome(30));
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = Connect(replies);

            // what LaunchSystemBackup sends for a job; its reply handler drops three characters and
            // reads files, folders and bytes
            client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.cmdIncrementalSystemTotals, message = "/GUID " + Guid.NewGuid() });
            string totals = Reply(replies, PipeServer.MessageFlag.RequestIncrementalSystemTotalDone).message;
            Assert.Equal(new[] { "0", "0", "0" }, totals.Remove(0, 3).Split(' '));
            Stop(client, server);
        }
    }
}

namespace Tests.ScheduleLauncherTests
{
    public class LauncherExitCodeTests
    {
        // The codes the launcher's pages exit with, as BackupSettings (008) decodes them: the data
        // page's LauncherExitCodeOptions and the system page's 1 (incremental, the same value as
        // LAUNCH_DATA_INCREMENTAL) and 2 (full system).
        [Theory]
        [InlineData((int)LauncherExitCodeOptions.LAUNCH_DATA_INCREMENTAL, false, false)]
        [InlineData((int)(LauncherExitCodeOptions.LAUNCH_DATA_INCREMENTAL | LauncherExitCodeOptions.LAUNCH_PURGE), false, true)]
        [InlineData((int)(LauncherExitCodeOptions.LAUNCH_DATA_FULL | LauncherExitCodeOptions.LAUNCH_PURGE), true, true)]
        [InlineData(2, true, false)]
        public void ExitCodeGivesBackupTypeAndPurge(int exitCode, bool full, bool purge)
        {
            Assert.Equal(full, BackupConfig.IsFullBackup(exitCode));
            Assert.Equal(purge, BackupConfig.IsPurgeVersions(exitCode));
        }
    }
}
