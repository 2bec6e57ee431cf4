using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Shared
{
    /// <summary>
    /// The skin of the suite: the colours and strings of the AppImages.SkinSettings resources
    /// (part 002). ReadSettings loads them; the resource class there is internal, so they are
    /// read by name through a ResourceManager.
    /// </summary>
    public static partial class SkinSettingsAccess
    {
        // The product name every assembly carries (AssemblyProduct); the same as StringAppName.
        public const string ProductSoftware = "Backup Suite";

        public static Dictionary<string, string> resourceMap = new Dictionary<string, string>();

        // The UI flavour of an OEM skin; the skin shipped in AppImages is the plain one, so it is not set.
        public static bool IsCmsUi { get; private set; }

        public static void ReadSettings()
        {
            ResourceManager resources = new ResourceManager("AppImages.SkinSettings", Assembly.Load("AppImages"));
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (DictionaryEntry entry in resources.GetResourceSet(CultureInfo.InvariantCulture, true, true))
            {
                map[(string)entry.Key] = entry.Value as string ?? string.Empty;
            }
            resourceMap = map;
        }
    }
}
