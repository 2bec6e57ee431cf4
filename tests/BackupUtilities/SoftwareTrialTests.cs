/*
 * Writes trial records to a QWord registry value under the current user and checks how
 * SoftwareTrial reads them back as days left, flags, expiry and cancellation. The value that was
 * there before is restored, or removed if it was absent. A second test places a site-licence file
 * in the app folder and checks that it grants no licence while its options are still read.
 */
using System;
using BackupUtilities;
using Microsoft.Win32;
using Xunit;

namespace Tests.BackupUtilitiesTests
{
    public class SoftwareTrialTests
    {
        const string TrialKey = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        // The record as 012's trial path writes it, started on the given day
        static ulong TrialRecord(DateTime start, ulong trialDays, ulong flags)
        {
            // Packs the start date into one number: year offset in the low bits, month shifted by
            // 4, day shifted by 8. For example, offset 1, month 2 and day 3 give 1 + 32 + 768 =
            // 801.
            ulong code = (ulong)(start.Year - 2020) + ((ulong)start.Month << 4) + ((ulong)start.Day << 8);
            // Since + binds tighter than |, the flags are ORed in last. Continuing the example,
            // 801 * 8193 = 6,562,593, and adding 30 << 26 gives 2,019,828,513.
            return (code << 13) + code + (trialDays << 26) | flags;
        }

        static void WriteRecord(ulong code)
        {
            Registry.SetValue(TrialKey, "Privacy", code, RegistryValueKind.QWord);
            // TrialCode is set from AccessTrialCode after each write, so the assertions that
            // follow read the record just written.
            SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
        }

        [Fact]
        public void TrialRecordOf012IsReadBackAsDaysLeftFlagsAndExpiry()
        {
            // The existing value is kept so the finally block can put the registry back as it was.
            object saved = Registry.GetValue(TrialKey, "Privacy", null);
            try
            {
                // Started 10 days ago with 30 trial days, so 20 days remain; flag 0x100000000 is
                // read as a limited trial.
                WriteRecord(TrialRecord(DateTime.Today.AddDays(-10), 30, 0x100000000));
                Assert.True(SoftwareTrial.IsTrial);
                Assert.Equal(20, SoftwareTrial.TrialDaysRemaining);
                Assert.False(SoftwareTrial.IsTrialExpired);
                Assert.True(SoftwareTrial.IsLimitedTrial);
                Assert.False(SoftwareTrial.HasBackupBootedDuringTrial);
                Assert.False(SoftwareTrial.IsSubscriptionCancelled);

                // Started 31 days ago, past the 30 days, so the trial is expired; flag 0x80000000
                // is read as a backup having booted during the trial.
                WriteRecord(TrialRecord(DateTime.Today.AddDays(-31), 30, 0x80000000));
                Assert.True(SoftwareTrial.IsTrialExpired);
                Assert.True(SoftwareTrial.HasBackupBootedDuringTrial);

                // a deactivated subscription is an expired, cancelled trial; an activation ends both
                SoftwareTrial.RemoveSubscription();
                Assert.True(SoftwareTrial.IsSubscriptionCancelled);
                Assert.True(SoftwareTrial.IsTrialExpired);
                SoftwareTrial.RemoveTrial();
                Assert.False(SoftwareTrial.IsTrial);
                Assert.False(SoftwareTrial.IsSubscriptionCancelled);
                Assert.False(SoftwareTrial.IsTrialExpired);
            }
            finally
            {
                if (saved != null)
                {
                    Registry.SetValue(TrialKey, "Privacy", saved, RegistryValueKind.QWord);
                }
                else
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                    {
                        // Passing false makes DeleteValue succeed even if the value is already
                        // gone.
                        key.DeleteValue("Privacy", false);
                    }
                }
                // Reloaded so later tests do not see the record this test wrote.
                SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
            }
        }

        // A site-licence file beside the programs puts no licence in force (012 would skip
        // activation, 004 and 008 treat the install as licensed); its options are still read
        [Fact]
        public void SiteLicenceFileGrantsNoLicence()
        {
            string path = System.IO.Path.Combine(Logging.GetAppPath(), SiteLicenseConfig.mSiteLicenseName);
            System.IO.File.WriteAllText(path, "<Settings><Licensee>Zentevik</Licensee><AllowBitLocker>1</AllowBitLocker></Settings>");
            try
            {
                Assert.False(SiteLicenseConfig.Instance.SiteLicenseEnabled);
                Assert.False(SiteLicenseConfig.Instance.IsLicensedToZentevik);
                Assert.True(SiteLicenseConfig.Instance.AllowBitLocker);
            }
            finally
            {
                // Deleted in finally so the file cannot affect other tests if an assertion fails.
                System.IO.File.Delete(path);
            }
        }
    }
}
