using System;
using System.Diagnostics;
using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// One log file per program or component, chosen by LogFile, in the Logs folder beside the
    /// programs. The static members give the paths of the suite's data files.
    /// </summary>
    public partial class Logging
    {
        public enum LogFile
        {
            Server,
            ServerLog = Server,
            SERVER_LOG = Server,
            GServerLog = Server,
            Service = Server,
            Backup,
            LaunchScheduler,
            Uninstaller,
            Options,
            Setup,
            PasswordPrompt,
            Activate,
            Encryption,
            CloudBackup,
            Restore,
            BackupSettings,
            WaitSetup,
            Hdd,
            MonitorLog,
            Monitor = MonitorLog,
            Updater
        }

        public enum Platform
        {
            Standard,
            x64,
            WIN64 = x64
        }

        private static readonly object mWriteLock = new object();
        private readonly LogFile mLogFile;

        private static bool? mDetailedLogging;

        /// <summary>
        /// Detailed logging; starts as the stored verbosity setting (the licence agreement's logo
        /// and the options' toggle set it).
        /// </summary>
        public static bool IsDetailedLogging
        {
            get
            {
                if (mDetailedLogging == null)
                {
                    mDetailedLogging = BackupConfig.Instance.ConfigVerbosity;
                }
                return mDetailedLogging.Value;
            }
            set { mDetailedLogging = value; }
        }
        public static bool IsDetailedLoggingLevel2 { get; set; }

        public static bool IsDebuggingActive
        {
            get { return Debugger.IsAttached; }
        }

        public Logging(LogFile logFile)
        {
            mLogFile = logFile;
        }

        public void LogText(string text)
        {
            Write(text);
        }

        public void LogError(string text)
        {
            Write("ERROR: " + text);
        }

        private void Write(string text)
        {
            try
            {
                string path = GetLogPath(mLogFile);
                lock (mWriteLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Process.GetCurrentProcess().Id + "] " + text);
                    }
                }
            }
            catch (Exception)
            {
                // A log that can't be written must not stop the program.
            }
        }

        /// <summary>
        /// Deletes this component's log, or every log in the Logs folder.
        /// </summary>
        public void PurgeLogs(bool allLogs)
        {
            lock (mWriteLock)
            {
                string[] logs = allLogs && Directory.Exists(GetLogFolder()) ? Directory.GetFiles(GetLogFolder(), "*.log") : new[] { GetLogPath(mLogFile) };
                foreach (string log in logs)
                {
                    try
                    {
                        File.Delete(log);
                    }
                    catch (Exception)
                    {
                        // A log in use by another program stays.
                    }
                }
            }
        }

        public static string GetLogPath(LogFile logFile)
        {
            return Path.Combine(GetLogFolder(), logFile.ToString() + ".log");
        }

        public static string GetLogFolder()
        {
            return Path.Combine(GetAppPath(), "Logs");
        }

        /// <summary>
        /// The folder of the suite's programs, where its data files live too.
        /// </summary>
        public static string GetAppPath(bool installFolder = false)
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        public static string mSoftwareSettingsName = "SoftwareSettings.xml";

        public static string GetSoftwareSettingsPath()
        {
            return Path.Combine(GetAppPath(), mSoftwareSettingsName);
        }
    }
}
