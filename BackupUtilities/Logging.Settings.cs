using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// The data files of the setup wizard (008) beside the programs: the real-time (CDP)
    /// extension list and its copy kept while the list is edited, and the folders and data left
    /// out of a system backup that does not fit its target.
    /// </summary>
    public partial class Logging
    {
        public static string GetCdpExtensionListPath()
        {
            return Path.Combine(GetAppPath(), "CdpExtensionList.xml");
        }

        public static string GetCdpExtensionListTempPath()
        {
            return Path.Combine(GetAppPath(), "CdpExtensionList.tmp");
        }

        public static string GetExcludedFolderListPath()
        {
            return Path.Combine(GetAppPath(), "ExcludedFolderList.xml");
        }

        public static string GetExcludedDataListPath()
        {
            return Path.Combine(GetAppPath(), "ExcludedDataList.xml");
        }
    }
}
