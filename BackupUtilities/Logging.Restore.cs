using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// Paths the restore engine reads and writes.
    /// </summary>
    public partial class Logging
    {
        public static string mRestoreJobName = "RestoreJob.xml";

        /// <summary>
        /// The restore job the restore window writes and the service's restore engine reads.
        /// </summary>
        public static string GetRestoreJobPath()
        {
            return Path.Combine(GetAppPath(), mRestoreJobName);
        }

        /// <summary>
        /// The data folder shared by all programs of the suite, also used for temporary files.
        /// </summary>
        public static string GetCommonAppPath
        {
            get { return GetAppPath(); }
        }
    }
}
