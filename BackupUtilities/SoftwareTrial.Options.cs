using System;

namespace BackupUtilities
{
    /// <summary>
    /// The flags of the trial record and the cached record itself, as the licence agreement,
    /// the message window and the settings program read and refresh them.
    /// </summary>
    public static partial class SoftwareTrial
    {
        const long mBootedFlag = 0x80000000;
        const long mLimitedFlag = 0x100000000;

        /// <summary>
        /// The trial record as read at start; set it to AccessTrialCode after the record changed.
        /// </summary>
        public static long TrialCode
        {
            get { return mTrialCode; }
            set { mTrialCode = value; }
        }

        // The backup drive was booted during the trial (bit 31)
        public static bool HasBackupBootedDuringTrial
        {
            get { return mTrialCode > 0 && (mTrialCode & mBootedFlag) != 0; }
        }

        // A trial with limited features (bit 32)
        public static bool IsLimitedTrial
        {
            get { return mTrialCode > 0 && (mTrialCode & mLimitedFlag) != 0; }
        }

        // The subscription was deactivated (RemoveSubscription)
        public static bool IsSubscriptionCancelled
        {
            get { return mTrialCode > 0 && (mTrialCode & mCancelledFlag) != 0; }
        }
    }
}
