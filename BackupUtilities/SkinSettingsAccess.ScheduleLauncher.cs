using System;

namespace Shared
{
    /// <summary>
    /// Skin strings read by name; the skin is read on first use when the program has not read it.
    /// </summary>
    public static partial class SkinSettingsAccess
    {
        public static string ProductName
        {
            get { return GetSkinString("StringAppName"); }
        }

        private static string GetSkinString(string key)
        {
            if (resourceMap.Count == 0)
            {
                ReadSettings();
            }
            string value;
            return resourceMap.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
