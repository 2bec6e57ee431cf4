using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace BackupUtilities
{
    /// <summary>
    /// Helpers the setup wizard (008) calls.
    /// </summary>
    public static partial class BackupUtil
    {
        /// <summary>
        /// Kinds of a job's target path.
        /// </summary>
        public enum TargetPathType
        {
            UNKNOWN,
            LOCAL,
            NETWORK,
            ISO,
            CLOUD
        }

        /// <summary>
        /// A drive path ("E:\Backup"), a device key ("0x1234ABCD...", "sig-#") or a volume path
        /// ("\\?\Volume...") is local; another UNC path is a network share; an .iso file is ISO;
        /// anything else names a cloud provider.
        /// </summary>
        public static TargetPathType BackupTargetType(string targetPath)
        {
            if (String.IsNullOrEmpty(targetPath))
                return TargetPathType.UNKNOWN;
            if (targetPath.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
                return TargetPathType.ISO;
            if (targetPath.StartsWith(@"\\?\"))
                return TargetPathType.LOCAL;
            if (targetPath.StartsWith(@"\\"))
                return TargetPathType.NETWORK;
            if ((targetPath.Length > 1 && targetPath[1] == ':') || targetPath.StartsWith("0x") || (targetPath.Length > 8 && targetPath[8] == '-'))
                return TargetPathType.LOCAL;
            return TargetPathType.CLOUD;
        }

        /// <summary>
        /// Tidies a device model string as Windows reports it: outer blanks off and inner runs of
        /// blanks made one. The string is cleaned in place and returned.
        /// </summary>
        public static string CleanupDeviceString(ref string deviceString)
        {
            deviceString = Regex.Replace(deviceString ?? string.Empty, @"\s+", " ").Trim();
            return deviceString;
        }

        /// <summary>
        /// The temporary folders no backup needs: the Windows temp folder and the user's. They come
        /// as patterns ("C:\WINDOWS\TEMP\*"), or with dirOnly as the folders themselves.
        /// </summary>
        public static List<string> GetExclusionList(bool dirOnly)
        {
            List<string> exclusions = new List<string>();
            string windir = Environment.GetEnvironmentVariable("windir");
            if (!String.IsNullOrEmpty(windir))
                exclusions.Add(windir.ToUpper() + @"\TEMP");
            string userTemp = Path.GetTempPath().TrimEnd('\\', '/');
            if (!String.IsNullOrEmpty(userTemp) && !exclusions.Contains(userTemp.ToUpper()))
                exclusions.Add(userTemp.ToUpper());

            if (!dirOnly)
            {
                for (int i = 0; i < exclusions.Count; i++)
                    exclusions[i] += @"\*";
            }
            return exclusions;
        }
    }
}
