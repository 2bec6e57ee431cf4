/*
 * Loads the partition layout file for one device signature into a list of number, letter and
 * maintenance entries when constructed, then builds diskpart scripts from that list.
 * RemoveLettersFromMaintPartitions and RemoveDataVaultPartition turn selected entries into script
 * lines. RunDiskPart prefixes a SELECT DISK line taken from the access string, writes the script
 * to a temp file and runs diskpart on it, waiting for it to finish. Exceptions in the file read
 * and the diskpart run are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace BackupUtilities
{
    /// <summary>
    /// The partition layout made for a target device (Logging.GetPartitionListPath): one
    /// "partition" element per partition with its number, letter and maintenance flag.
    /// Changes to the disk go through diskpart.
    /// </summary>
    public partial class PartitionList
    {
        private class Partition
        {
            public string number;
            public string letter;
            public bool maintenance;
        }

        private readonly List<Partition> mPartitions = new List<Partition>();
        private readonly Logging mLog;
        private readonly string mSignature;

        public PartitionList(string signature, Logging log)
        {
            mLog = log ?? new Logging(Logging.LogFile.Server);
            mSignature = signature;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Logging.GetPartitionListPath(signature));
                foreach (XmlNode node in doc.DocumentElement.SelectNodes("partition"))
                {
                    // An element missing from a node throws and ends the loop, but entries added
                    // before it stay in the list. Letters are trimmed, so an all-blank letter
                    // counts as none.
                    mPartitions.Add(new Partition { number = node["partionnumber"].InnerText, letter = node["partitionletter"].InnerText.Trim(), maintenance = node["maintenance"].InnerText == "1" });
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("PartitionList: Read partition list exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Maintenance partitions keep no drive letter once the backup is written.
        /// </summary>
        public void RemoveLettersFromMaintPartitions(string accessString)
        {
            string script = string.Empty;
            foreach (Partition partition in mPartitions)
            {
                if (partition.maintenance && partition.letter != string.Empty)
                {
                    // Example: the entries {2, "E:", maintenance} and {3, "", maintenance} produce
                    // only SELECT PARTITION 2 and REMOVE LETTER=E, because the script uses the
                    // letter's first character.
                    script += string.Format("SELECT PARTITION {0}\r\nREMOVE LETTER={1}\r\n", partition.number, partition.letter[0]);
                }
            }
            RunDiskPart(accessString, script);
        }

        /// <summary>
        /// The data vault is the last data partition of the layout; a failed first vault run removes it.
        /// </summary>
        public void RemoveDataVaultPartition(string accessString)
        {
            // FindLast takes the last non-maintenance entry in file order. If there is none,
            // nothing runs.
            Partition vault = mPartitions.FindLast(partition => !partition.maintenance);
            if (vault != null)
            {
                RunDiskPart(accessString, string.Format("SELECT PARTITION {0}\r\nDELETE PARTITION OVERRIDE\r\n", vault.number));
            }
        }

        private void RunDiskPart(string accessString, string script)
        {
            // An empty script means there is nothing to change, so diskpart is not started.
            if (script == string.Empty)
            {
                return;
            }
            try
            {
                // The disk number is whatever follows the last PHYSICALDRIVE (13 characters),
                // matched in any case. For example, \\.\PhysicalDrive2 gives "2".
                string disk = accessString.Substring(accessString.ToUpper().LastIndexOf("PHYSICALDRIVE") + 13);
                string scriptPath = Path.Combine(Path.GetTempPath(), "PartitionList-DiskPart.txt");
                // SELECT DISK must come first so that the SELECT PARTITION lines address that
                // disk.
                File.WriteAllText(scriptPath, "SELECT DISK " + disk + "\r\n" + script);
                Process diskPart = Process.Start(new ProcessStartInfo("DiskPart", "/s \"" + scriptPath + "\"") { UseShellExecute = false, CreateNoWindow = true });
                // Waiting keeps the script file in place until diskpart has read it, so the method
                // returns only after the changes are made.
                diskPart.WaitForExit();
                File.Delete(scriptPath);
            }
            catch (Exception ex)
            {
                mLog.LogError("PartitionList: DiskPart exception error=" + ex.Message);
            }
        }
    }
}
