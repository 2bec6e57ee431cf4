/*
 * Starts a backup server process in a prepared home whose settings mark the activation code as
 * entered and BitLocker as locked, then drives the password-prompt exchange over a pipe client.
 * Replies reach the test through a blocking collection passed to Connect, and each is awaited for
 * up to 10 seconds. The test checks the status reply, the reply to an unlock attempt, and that a
 * lock-on-completion request ends up in the settings file. The finally block asks the server to
 * stop and waits for it to exit, even when an assertion fails.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BackupUtilities;
using Tests.BackupServerTests;
using Xunit;

namespace Tests.PasswordPromptTests
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, so tests that each start a server
    /// do not overlap.
    /// </summary>
    [Collection("BackupServer")]
    public class PasswordPromptPipeTests
    {
        [Fact]
        public void ServerAnswersTheStatusUnlockAndLockOnCompletionOf013()
        {
            string home = BackupServerTests.BackupServerTests.LicenceStepHome(30);
            string settings = Path.Combine(home, "app", Logging.mSoftwareSettingsName);
            // The settings file is written before StartServer, so the server starts with the
            // locked status already in place.
            File.WriteAllText(settings, "<Settings><ActivationCodeEntered>1</ActivationCodeEntered><BitLockerStatus>" +
                (int)BackupConfig.BitLockerStatus.Locked + "</BitLockerStatus></Settings>");
            Process server = BackupServerTests.BackupServerTests.StartServer(home);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = BackupServerTests.BackupServerTests.Connect(replies);
            try
            {
                // the status reply as 013 reads it: "<status> <auto-unlock> ..."
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.EncryptGetDeviceStatus, message = "" });
                PipeServer.MessageStruct reply;
                // TryTake returns false after 10000 ms with no reply, which fails the test instead
                // of blocking forever.
                Assert.True(replies.TryTake(out reply, 10000));
                Assert.Equal(PipeServer.MessageFlag.EncryptGetDeviceStatusDone, reply.id);
                string[] parts = reply.message.Split(' ');
                Assert.Equal(BackupConfig.BitLockerStatus.LOCKED, (BackupConfig.BitLockerStatus)Convert.ToInt32(parts[0]));
                // The second field, the auto-unlock flag, is expected to be 0 here.
                Assert.Equal(0, Convert.ToInt32(parts[1]));

                // no backup job here: the unlock fails and 013 shows its error, exit code stays 0
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.EncryptUnlockVolumes, message = "/ENCPASS \"password1\"" });
                Assert.True(replies.TryTake(out reply, 10000));
                Assert.Equal(PipeServer.MessageFlag.EncryptUnlockVolumesDone, reply.id);
                // The reply is parsed as a number; only the value 1 fails the test, so any other
                // result passes.
                Assert.NotEqual(1, Convert.ToInt32(reply.message));

                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.EncryptLockOnComplete, message = "1" });
                // No reply is awaited for this request; the file is polled up to 20 times at 500
                // ms, about 10 seconds, before the final check.
                for (int tries = 0; tries < 20 && !File.ReadAllText(settings).Contains("<BitLockerLockOnCompletion>1<"); tries++)
                {
                    Thread.Sleep(500);
                }
                Assert.Contains("<BitLockerLockOnCompletion>1<", File.ReadAllText(settings));
            }
            finally
            {
                // The stop request is sent whether or not the test passed, and WaitForExit caps
                // the wait at 20 seconds.
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.StopAllServices, message = "" });
                server.WaitForExit(20000);
            }
        }
    }
}
