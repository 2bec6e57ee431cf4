using System;
using BackupUtilities;

namespace Shared
{
    /// <summary>
    /// The publisher, trial length and purchase link of the skin, and the OEM skin flavours, as
    /// the licence agreement (012) reads them.
    /// </summary>
    public static partial class SkinSettingsAccess
    {
        // OEM skin flavours; the skin shipped in AppImages is the plain one, so they are not set.
        public static bool IsCbsUi { get; private set; }
        public static bool IsCybUi { get; private set; }
        public static bool IsWlfUi { get; private set; }
        public static bool IsMyRsUi { get; private set; }
        public static bool IsResDrUi { get; private set; }

        public static string ProductPublisher
        {
            get { return GetString("StringAppPublisher"); }
        }

        // Days of a new trial
        public static ulong TrialDays
        {
            get
            {
                ulong days;
                return ulong.TryParse(GetString("StringTrialDays"), out days) ? days : 0;
            }
        }

        // Where a trial is bought: the store of the partner the installation was sold through
        // (partner 1 when none is set)
        public static string TrialActivateLink
        {
            get { return GetString("StringTrialLinkPartner" + Math.Max(BackupConfig.Instance.PartnerId, 1)); }
        }
    }
}
