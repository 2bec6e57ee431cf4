using System;
using System.IO;

namespace BackupUtilities.Shared
{
    public static partial class GetSpecialFolderPath
    {
        /// <summary>
        /// Drive letters of the source (system) device, e.g. "C D"; the exclusion browser lists only these drives.
        /// </summary>
        public static string mSourceDriveLetters = string.Empty;

        /// <summary>
        /// Set when the WinPE system runs on an XP-era kernel; unset until known.
        /// </summary>
        public static bool? mIsWinPeXp = null;

        public static string GetCommonAppDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// The name a folder shows under (its last part; a drive root keeps its path).
        /// </summary>
        public static string GetFolderDisplayName(string path, Logging log)
        {
            try
            {
                string name = Path.GetFileName(path.TrimEnd('\\', '/'));
                return String.IsNullOrEmpty(name) ? path : name;
            }
            catch (Exception ex)
            {
                log?.LogError("GetFolderDisplayName: Exception error=" + ex.Message);
                return path;
            }
        }
    }
}
