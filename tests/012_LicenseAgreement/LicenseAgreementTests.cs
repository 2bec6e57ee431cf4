using System;
using BackupUtilities;
using Microsoft.Win32;
using Shared;
using Xunit;

namespace Tests.LicenseAgreementTests
{
    public class LicenseAgreementTests
    {
        const string TrialKey = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        // The record 012's trial path (btnTrial_Click) writes for a trial started on that day: the
        // date, its check copy and the skin's trial days
        static ulong TrialRecord(DateTime start)
        {
            ulong trial_code = 0;
            trial_code += Convert.ToUInt64(start.Year) - 2020;
            trial_code += (Convert.ToUInt64(start.Month) << 4);
            trial_code += (Convert.ToUInt64(start.Day) << 8);
            trial_code = (((trial_code << 13)) + trial_code);
            trial_code += (SkinSettingsAccess.TrialDays << 26);
            return trial_code;
        }

        [Theory]
        [InlineData(0, 30, false)]
        [InlineData(29, 1, false)]
        [InlineData(30, 0, true)]
        public void TrialRecordIsReadBackAndAnActivationEndsIt(int daysAgo, int remaining, bool expired)
        {
            object saved = Registry.GetValue(TrialKey, "Privacy", null);
            try
            {
                SkinSettingsAccess.ReadSettings();
                Registry.SetValue(TrialKey, "Privacy", TrialRecord(DateTime.Now.AddDays(-daysAgo)), RegistryValueKind.QWord);
                SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
                Assert.True(SoftwareTrial.IsTrial);
                Assert.Equal(remaining, SoftwareTrial.TrialDaysRemaining);
                Assert.Equal(expired, SoftwareTrial.IsTrialExpired);
                Assert.False(SoftwareTrial.HasBackupBootedDuringTrial || SoftwareTrial.IsLimitedTrial);

                // an activation (subscription or SOAP) removes the trial; the record stays, so the
                // trial path starts no new trial
                SoftwareTrial.RemoveTrial();
                Assert.False(SoftwareTrial.IsTrial || SoftwareTrial.IsTrialExpired);
                Assert.NotEqual(-1L, (long)Registry.GetValue(TrialKey, "Privacy", -1L));
            }
            finally
            {
                if (saved != null)
                    Registry.SetValue(TrialKey, "Privacy", saved, RegistryValueKind.QWord);
                else
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
                        key?.DeleteValue("Privacy", false);
                SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
            }
        }
    }
}
