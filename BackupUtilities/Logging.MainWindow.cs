using System.IO;
using System.Reflection;

namespace BackupUtilities
{
    /// <summary>
    /// What the main window of the setup wizard (008) logs and reads beside the programs: the
    /// version line, the WinPE files copied to a boot flash drive, and the exclusions chosen for
    /// a small target drive.
    /// </summary>
    public partial class Logging
    {
        public void LogVersion()
        {
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(Logging).Assembly;
            LogText("Version: " + entry.GetName().Name + " " + entry.GetName().Version);
        }

        /// <summary>
        /// The folder holding the WinPE files, or empty when the installation has none.
        /// </summary>
        public static string GetWinPeIsoPath()
        {
            string path = Path.Combine(GetAppPath(), "WinPE");
            return Directory.Exists(path) ? path : string.Empty;
        }

        public static string GetSmallDriveExclusionsPath()
        {
            return Path.Combine(GetAppPath(), "SmallDriveExclusions.xml");
        }
    }
}
