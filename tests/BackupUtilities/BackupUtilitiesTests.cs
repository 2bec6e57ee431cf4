using System;
using BackupUtilities;
using Xunit;

namespace Tests.BackupUtilitiesTests
{
    public class BackupUtilitiesTests
    {
        [Fact]
        public void AesThenHmacRoundTripsAndRefusesTamperedOrWrongPassword()
        {
            string cipher = AESThenHMAC.SimpleEncryptWithPassword("recovery 123456", "Sample Vendor Ltd");
            Assert.Equal("recovery 123456", AESThenHMAC.SimpleDecryptWithPassword(cipher, "Sample Vendor Ltd"));
            Assert.Null(AESThenHMAC.SimpleDecryptWithPassword(cipher, "Another Vendor Ltd"));
            byte[] bytes = Convert.FromBase64String(cipher);
            bytes[bytes.Length / 2] ^= 1;
            Assert.Null(AESThenHMAC.SimpleDecryptWithPassword(Convert.ToBase64String(bytes), "Sample Vendor Ltd"));
        }
    }
}
