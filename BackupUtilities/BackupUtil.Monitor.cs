using System;
using System.Diagnostics;

namespace BackupUtilities
{
    /// <summary>
    /// Helpers of the backup monitor (009): antivirus exclusions, window title lookup and the open
    /// files warning.
    /// </summary>
    public static partial class BackupUtil
    {
        /// <summary>
        /// Adds the suite's folder to the Windows Defender exclusions, or removes it (uninstall).
        /// A failure is logged; the caller goes on.
        /// </summary>
        public static void UpdateAntivirusExclusions(bool add)
        {
            try
            {
                string command = (add ? "Add-MpPreference" : "Remove-MpPreference") + " -ExclusionPath '" + Logging.GetAppPath() + "'";
                Process process = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" + command + "\"") { UseShellExecute = false, CreateNoWindow = true });
                process.WaitForExit(30000);
            }
            catch (Exception ex)
            {
                new Logging(Logging.LogFile.Monitor).LogError("UpdateAntivirusExclusions: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// True when a running process of that program (name with or without ".exe") has a main
        /// window with that title.
        /// </summary>
        public static bool IsProcessTitleRunning(string processName, string title)
        {
            if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                processName = processName.Substring(0, processName.Length - 4);
            }
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    if (process.MainWindowTitle == title)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// The question shown when the drives to take offline have open files; fileNames is the list
        /// the service answers after "/O ".
        /// </summary>
        public static string GetOpenHandleMessage(string fileNames)
        {
            return "Files are open on these drives:\r\n\r\n" + fileNames.Trim() + "\r\n\r\nClose the programs using them before you go on.\r\nDo you want to continue anyway?";
        }
    }
}
