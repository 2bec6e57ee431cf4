/*
 * Checks two utilities. The logger writes an ERROR-prefixed line to its log file, and
 * PurgeLogs(false) deletes that file. Password-based encryption round-trips, while decryption
 * returns null for a wrong password or for a ciphertext with one flipped bit.
 */
using System;
using System.IO;
using BackupUtilities;
using Xunit;

namespace Tests.BackupUtilitiesTests
{
    public class BackupUtilitiesTests
    {
        [Fact]
        public void LoggingWritesAndPurgesItsLog()
        {
            var log = new Logging(Logging.LogFile.Uninstaller);
            log.LogError("purge test line");
            string path = Logging.GetLogPath(Logging.LogFile.Uninstaller);
            Assert.Contains("ERROR: purge test line", File.ReadAllText(path));
            log.PurgeLogs(false);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AesThenHmacRoundTripsAndRefusesTamperedOrWrongPassword()
        {
            string cipher = AESThenHMAC.SimpleEncryptWithPassword("recovery 123456", "Sample Vendor Ltd");
            Assert.Equal("recovery 123456", AESThenHMAC.SimpleDecryptWithPassword(cipher, "Sample Vendor Ltd"));
            Assert.Null(AESThenHMAC.SimpleDecryptWithPassword(cipher, "Another Vendor Ltd"));
            byte[] bytes = Convert.FromBase64String(cipher);
            // Flipping the lowest bit of the middle byte must make decryption return null rather
            // than altered text.
            bytes[bytes.Length / 2] ^= 1;
            Assert.Null(AESThenHMAC.SimpleDecryptWithPassword(Convert.ToBase64String(bytes), "Sample Vendor Ltd"));
        }
    }
}
