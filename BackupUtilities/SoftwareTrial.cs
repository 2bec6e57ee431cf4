using System;
using Microsoft.Win32;

namespace BackupUtilities
{
    /// <summary>
    /// The trial record the licence agreement writes when the user starts a trial: a QWORD whose
    /// low 13 bits pack the start date ((year-2020) | month&lt;&lt;4 | day&lt;&lt;8), repeated in
    /// bits 13-25 as a check, the trial days from bit 26, bit 31 set once the backup drive was
    /// booted and bit 32 for a limited trial. No record means no trial was started; 0 means
    /// the trial was removed by an activation.
    /// </summary>
    public static partial class SoftwareTrial
    {
        const string mTrialKey = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";
        const string mTrialValue = "Privacy";
        const long mNoRecord = -1;
        const long mCancelledFlag = 0x200000000;

        private static long mTrialCode = AccessTrialCode;

        /// <summary>
        /// Re-reads the stored trial record.
        /// </summary>
        public static long AccessTrialCode
        {
            get
            {
                try
                {
                    object code = Registry.GetValue(mTrialKey, mTrialValue, mNoRecord);
                    return code == null ? mNoRecord : Convert.ToInt64(code);
                }
                catch (Exception)
                {
                    return mNoRecord;
                }
            }
        }

        public static bool IsTrial
        {
            get { return mTrialCode > 0; }
        }

        public static ulong TrialDays
        {
            get { return IsTrial ? (ulong)((mTrialCode >> 26) & 0x1F) : 0; }
        }

        /// <summary>
        /// Days left from today; 0 once the trial is over. A record whose date and check
        /// disagree counts as over.
        /// </summary>
        public static int TrialDaysRemaining
        {
            get
            {
                long code = mTrialCode;
                if (code <= 0)
                {
                    return 0;
                }
                long date = code & 0x1FFF;
                if (((code >> 13) & 0x1FFF) != date || (code & mCancelledFlag) != 0)
                {
                    return 0;
                }
                try
                {
                    DateTime start = new DateTime(2020 + (int)(date & 0x0F), (int)((date >> 4) & 0x0F), (int)((date >> 8) & 0x1F));
                    int remaining = (int)TrialDays - (int)(DateTime.Today - start).TotalDays;
                    return remaining > 0 ? remaining : 0;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return 0;
                }
            }
        }

        public static bool IsTrialExpired
        {
            get { return IsTrial && TrialDaysRemaining == 0; }
        }

        /// <summary>
        /// An activation ends the trial: the record stays, emptied, so no new trial starts.
        /// </summary>
        public static void RemoveTrial()
        {
            Registry.SetValue(mTrialKey, mTrialValue, 0L, RegistryValueKind.QWord);
            mTrialCode = 0;
        }

        /// <summary>
        /// A deactivated subscription turns the licence back into a trial that is over.
        /// </summary>
        public static void RemoveSubscription()
        {
            DateTime today = DateTime.Today;
            long code = (today.Year - 2020) + (today.Month << 4) + (today.Day << 8);
            code = ((code << 13) + code) | mCancelledFlag;
            Registry.SetValue(mTrialKey, mTrialValue, code, RegistryValueKind.QWord);
            mTrialCode = code;
        }
    }
}
