/*
 * Finds the antivirus products registered on the machine by running WMIC through CMD against the
 * SecurityCenter2 namespace and reading each displayName line from its output. GetAntivirusList
 * collects the names, removes duplicates, and adds each new name to mAvWords along with the help
 * link that GetAntivirusLink picks for it. AntivirusEntry equality compares only Name, so the
 * collection's Contains check stops repeated calls from adding the same product twice.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace MessageWindow
{
    class AntivirusCheck
    {

        public class AntivirusEntry : IEquatable<AntivirusEntry>
        {
            public string Name { get; set; }
            public string Link { get; set; }

            /// <summary>
            /// Link is ignored here, and ObservableCollection.Contains uses this method through the
            /// default equality comparer.
            /// </summary>
            public bool Equals(AntivirusEntry other)
            {
                return (Name == other.Name);
            }
        }


        /// <summary>
        /// Kept across calls and only appended to, so it holds every distinct product seen so far.
        /// </summary>
        public ObservableCollection<AntivirusEntry> mAvWords = new ObservableCollection<AntivirusEntry>();

        public const string DEFENDER = "windows defender";

        public string GetAntivirusLink(string name)
        {
            // Lowercasing makes each check case-insensitive. The first substring that matches
            // wins, so the order of the checks decides the result when a name contains more than
            // one key.
            string nameLower = name.ToLower();
            if (nameLower.Contains(DEFENDER)) return "Automatically Excluded";
            if (nameLower.Contains("avast")) return @"https://support.avast.com/en-us/article/Antivirus-scan-exclusions/";
            if (nameLower.Contains("total av")) return @"https://support.totalav.com/en/kb/article/148/how-can-i-exclude-certain-files-or-folder-paths-from-scanning";
            if (nameLower.Contains("kaspersky")) return @"https://support.kaspersky.com/11481#block2";
            if (nameLower.Contains("pcmatic")) return @"https://forums.pcmatic.com/topic/203530-manually-adding-a-programservice-to-whitelist/";
            if (nameLower.Contains("nortonlifelock")) return @"https://support.norton.com/sp/en/us/home/current/solutions/v36687854";
            if (nameLower.Contains("bitdefender")) return @"https://www.bitdefender.com/consumer/support/answer/13427/";
            if (nameLower.Contains("avg")) return @"https://support.avg.com/answers?id=906b00000008tbFAAQ";
            if (nameLower.Contains("mcafee")) return @"https://service.mcafee.com/webcenter/portal/cp/home/articleview?locale=en-US&articleId=TS102056";
            if (nameLower.Contains("emsisoft")) return @"https://blog.emsisoft.com/en/24961/emsisoft-feature-highlight-exclusions-for-scanning-and-monitoring/";
            if (nameLower.Contains("scanguard")) return @"https://support.scanguard.com/en/kb/article/148/how-can-i-exclude-certain-files-or-folder-paths-from-scanning";
            if (nameLower.Contains("trend micro")) return @"https://docs.trendmicro.com/en-us/enterprise/trend-micro-security-(for-mac)-20/scan_ch_intro/scan_set_cmn/scan_exclusions/scan_exclusions_cfg.aspx";
            if (nameLower.Contains("webroot")) return @"https://docs.webroot.com/us/en/home/wsa_pc_userguide/Content/ManagingQuarantine/BlockingOrAllowingFiles.htm";
            if (nameLower.Contains("sophos")) return @"https://support.home.sophos.com/hc/en-us/articles/360000501206-Adding-local-exclusions-Allowing-Installations-and-or-applications-to-run";
            // Any name that matches no key gets this general page.
            return "https://www.softwarevendor.example/software/troubleshooting/how-to-whitelist-software-in-antivirus-anti-virus-deletes-files-false-flagging.php";
        }

        /// <summary>
        /// Gets the Antivirus list.
        /// </summary>
        /// <param name="isInstallActive">type of check</param>
        /// 
        /// <returns>the number of antivirus programs detected</returns>
        public int GetAntivirusList(bool isInstallActive)
        {
            // Counts raw non-blank output lines before duplicates are removed, so a product listed
            // twice is counted twice.
            int avCount = 0;

            // Every failure is swallowed and the count reached so far is returned. With no product
            // lines, outputLine is empty, and Substring with length -1 throws here, so the result
            // is 0.
            try
            { 

                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = "CMD.exe";
                process.StartInfo.Arguments = "/C WMIC /Node:localhost /Namespace:\\\\root\\SecurityCenter2 Path AntiVirusProduct Get displayName";
                process.Start();

                // process each line from the output
                int sequence = 0;
                string output = string.Empty;
                string outputLine = string.Empty;
                while ((output = process.StandardOutput.ReadLine()) != null)
                {
                    // AV programs are returned starting at line 1. Not 0
                    if (sequence != 0 && output != "")
                    {
                        // TrimEnd strips WMIC's column padding. For example, lines "displayName",
                        // "Windows Defender  " and "" give "Windows Defender;". The trailing
                        // separator is cut off when the string is split.
                        outputLine = outputLine + output.TrimEnd() + ";";
                        avCount++;
                    }
                    sequence++;
                }

                string[] words = outputLine.Substring(0, outputLine.Length - 1).Split(';');
                words = words.Distinct().ToArray();

                // check for Windows Defender. If so, and is the only one being checked, exit
                if (isInstallActive && words.Count() == 1 && words[0] == "Windows Defender")
                    return 0;

                foreach (string nextWord in words)
                {
                    // The temporary entry with no Link works as a lookup key only because equality
                    // compares Name alone.
                    if (mAvWords.Contains(new AntivirusEntry { Name = nextWord }) == false)
                    {
                        mAvWords.Add(new AntivirusEntry { Name = nextWord, Link = this.GetAntivirusLink(nextWord) });
                    }
                }
            }
            catch (Exception) { }
        

            return avCount;
        }
    }
}
