/*
 * Gives the paths of the logs and of the updater's files. Most logs come from GetLogPath by
 * LogFile kind, a few from fixed names in the log folder. The update list goes in a folder named
 * after the assembly's company, under the user's local application data, and that folder is
 * created on each lookup.
 */
using System;
using System.IO;
using System.Reflection;

namespace BackupUtilities
{
    /// <summary>
    /// The logs the options panel totals, and the update files of the updater.
    /// </summary>
    public partial class Logging
    {
        /// <summary>
        /// Public and not readonly, so GetUpdateXmlPath always joins whatever name is set here when
        /// it is called.
        /// </summary>
        public static string mUpdateXmlName = "Update.xml";

        public static string GetBackupLogPath() { return GetLogPath(LogFile.Backup); }
        public static string GetBackupMonitorLogPath() { return GetLogPath(LogFile.MonitorLog); }
        public static string GetBackupStatsLogPath() { return Path.Combine(GetLogFolder(), "BackupStats.log"); }
        public static string GetEncryptionLogPath() { return GetLogPath(LogFile.Encryption); }
        public static string GetMainAppLogPath() { return GetLogPath(LogFile.BackupSettings); }
        public static string GetScheduleLauncherLogPath() { return GetLogPath(LogFile.LaunchScheduler); }
        public static string GetServerLogPath() { return GetLogPath(LogFile.Server); }
        public static string GetSetupLogPath() { return GetLogPath(LogFile.Setup); }
        public static string GetShadowCopyLogPath() { return Path.Combine(GetLogFolder(), "ShadowCopy.log"); }
        public static string GetTaskBarLogPath() { return Path.Combine(GetLogFolder(), "TaskBar.log"); }
        public static string GetDeviceListLogPath() { return Path.Combine(GetLogFolder(), "DeviceList.log"); }
        public static string GetFormatterLogPath() { return GetLogPath(LogFile.Hdd); }
        public static string GetBackupRegistryLogPath() { return Path.Combine(GetLogFolder(), "BackupRegistry.log"); }

        /// <summary>
        /// The publisher's folder in the user's local application data, where the updater
        /// downloads the update list, release notes and installer.
        /// </summary>
        public static string GetPublisherPath()
        {
            AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(typeof(Logging).Assembly, typeof(AssemblyCompanyAttribute));
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), company.Company);
            // Leaves an existing folder as it is, so callers can write into the returned path at
            // once.
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetUpdateXmlPath()
        {
            // With a company "Acme" this gives LocalApplicationData\Acme\Update.xml.
            return GetPublisherPath() + "\\" + mUpdateXmlName;
        }
    }
}
