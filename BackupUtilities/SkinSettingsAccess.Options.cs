using System;
using BackupUtilities;

namespace Shared
{
    /// <summary>
    /// The product names and partner offers of the skin, and the OEM skin flavours, as the
    /// options panel, the updater, the password prompt and the message window read them.
    /// </summary>
    public static partial class SkinSettingsAccess
    {
        // OEM skin flavours; the skin shipped in AppImages is the plain one, so they are not set.
        public static bool IsPelbedorUi { get; private set; }
        public static bool IsAosUi { get; private set; }

        public static string ProductAppName
        {
            get { return GetString("StringAppName"); }
        }

        // The edition level of the product, e.g. "Standard"
        public static string ProductLevel
        {
            get { return GetString("StringAppLevel1"); }
        }

        // The product as captions show it and as the boot entry is named: the assemblies' product (AssemblyProduct)
        public static string ProductName
        {
            get { return ProductSoftware; }
        }

        // Discount and coupon of the partner the installation was sold through; empty for none
        public static string TrialDiscount
        {
            get { return GetString("StringTrialDiscountPartner" + BackupConfig.Instance.PartnerId); }
        }

        public static string TrialCouponCode
        {
            get { return GetString("StringTrialCouponPartner" + BackupConfig.Instance.PartnerId); }
        }

        private static string GetString(string key)
        {
            string value;
            return resourceMap.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
