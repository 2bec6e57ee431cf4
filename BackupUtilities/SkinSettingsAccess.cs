using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Shared
{
    /// <summary>
    /// The skin of the suite: product names, publisher, trial offer and the colours and strings
    /// of the AppImages.SkinSettings resources (part 002). ReadSettings loads them; the
    /// resource class there is internal, so they are read by name through a ResourceManager.
    /// </summary>
    public static class SkinSettingsAccess
    {
        // The product name every assembly carries (AssemblyProduct); the same as StringAppName.
        public const string ProductSoftware = "Backup Suite";

        public static Dictionary<string, string> resourceMap = new Dictionary<string, string>();

        public static string ProductName { get; private set; } = ProductSoftware;
        public static string ProductAppName { get; private set; } = ProductSoftware;
        public static string ProductFullName { get; private set; } = ProductSoftware;
        public static string ProductLevel { get; private set; } = string.Empty;
        public static string ProductPublisher { get; private set; } = string.Empty;
        public static ulong TrialDays { get; private set; }
        public static string TrialCouponCode { get; private set; } = string.Empty;
        public static string TrialDiscount { get; private set; } = string.Empty;
        public static string TrialActivateLink { get; private set; } = string.Empty;

        // The UI flavours of OEM skins; the skin shipped in AppImages is the plain one, so none is set.
        public static bool IsAosUi { get; private set; }
        public static bool IsCmsUi { get; private set; }
        public static bool IsCbsUi { get; private set; }
        public static bool IsPelbedorUi { get; private set; }
        public static bool IsWlfUi { get; private set; }
        public static bool IsCybUi { get; private set; }
        public static bool IsResDrUi { get; private set; }
        public static bool IsMyRsUi { get; private set; }

        public static void ReadSettings()
        {
            ResourceManager resources = new ResourceManager("AppImages.SkinSettings", Assembly.Load("AppImages"));
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (DictionaryEntry entry in resources.GetResourceSet(CultureInfo.InvariantCulture, true, true))
            {
                map[(string)entry.Key] = entry.Value as string ?? string.Empty;
            }
            resourceMap = map;

            ProductAppName = Get("StringAppName", ProductSoftware);
            ProductLevel = Get("StringAppLevel1", string.Empty);
            ProductName = ProductAppName;
            ProductFullName = (ProductAppName + " " + ProductLevel).Trim();
            ProductPublisher = Get("StringAppPublisher", string.Empty);

            ulong days;
            TrialDays = ulong.TryParse(Get("StringTrialDays", "0"), out days) ? days : 0;
            TrialCouponCode = Get("StringTrialCouponPartner1", string.Empty);
            TrialDiscount = Get("StringTrialDiscountPartner1", string.Empty);
            TrialActivateLink = Get("StringTrialLinkPartner1", string.Empty);
        }

        private static string Get(string key, string defaultValue)
        {
            string value;
            return resourceMap.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
