/*
 * Holds the VHDs recorded in an XML list file. The constructor picks the file, loads it and
 * re-checks each VHD on disk, then saves if any attach state changed. AddVhd, RemoveVhd and
 * UpdateBootableVhdPath change the in-memory list and rewrite the whole file. Save writes the
 * fields this class holds and copies other elements from the loaded XML, using defaults for a new
 * VHD.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BackupUtilities
{
    /// <summary>
    /// The VHD list file (Logging.GetVhdListPath, or the one on the VHD's drive for a restore):
    /// the VHDs the backups made, with their capacity and attach state. Reading it refreshes
    /// each state from the file (missing, in use = attached, else detached) and saves changes.
    /// </summary>
    public partial class VhdList
    {
        public class Vhd
        {
            public string vhdId;
            public string vhdName;
            public string vhdRoot;
            public string vhdPath;
            public string vhdDate;
            public string vhdSignature;
            public ulong vhdCapacity;
            public VhdAttachStatus vhdAttachStatus;
            // The element as read, for the values the windows write and this list doesn't set
            public XmlNode vhdNode;
        }

        private readonly List<Vhd> mVhds = new List<Vhd>();
        private readonly string mListPath;
        private readonly Logging mLog;
        private string mBootPath = string.Empty;
        /// <summary>
        /// Set by the constructor when the disk check changed at least one VHD's state.
        /// </summary>
        public bool mStatusChanged = false;
        /// <summary>
        /// The path of the VHD with the earliest parseable date; it stays empty when the file is
        /// missing or no date parses.
        /// </summary>
        public string mOldestVhd = string.Empty;

        public VhdList(string vhdPath, bool restore, Logging log)
        {
            mLog = log ?? new Logging(Logging.LogFile.Server);
            // A restore with a path longer than 3 characters uses that path's drive root, so
            // "E:\Backups\x.vhdx" gives "E:\" plus the list name. A bare "E:\" falls back to the
            // default list path.
            mListPath = (restore && !string.IsNullOrEmpty(vhdPath) && vhdPath.Length > 3) ? vhdPath.Substring(0, 3) + Logging.mVhdListName : Logging.GetVhdListPath();
            Load();
            foreach (Vhd vhd in mVhds)
            {
                // A missing file gives NotFound, a file in use gives Attached, and anything else
                // gives Detached.
                VhdAttachStatus status = !File.Exists(vhd.vhdPath) ? VhdAttachStatus.NotFound : BackupUtil.IsFileinUse(new Alphaleonis.Win32.Filesystem.FileInfo(vhd.vhdPath)) ? VhdAttachStatus.Attached : VhdAttachStatus.Detached;
                // The flag is ORed across the loop, so a single changed VHD is enough to trigger
                // the save.
                mStatusChanged |= status != vhd.vhdAttachStatus;
                vhd.vhdAttachStatus = status;
            }
            if (mStatusChanged)
            {
                Save();
            }
        }

        public ulong AllVhdCapacity
        {
            get
            {
                ulong capacity = 0;
                foreach (Vhd vhd in mVhds)
                {
                    // VHDs marked NotFound are counted as well.
                    capacity += vhd.vhdCapacity;
                }
                return capacity;
            }
        }

        public IEnumerable EnumerateVhds()
        {
            // Returns a copy, so callers can enumerate it while Add or Remove changes the list.
            return mVhds.ToArray();
        }

        public void AddVhd(string name, string root, string path, string signature, ulong capacity)
        {
            // Removing first keeps one entry per path. The new entry has no vhdNode, so Save
            // writes defaults for the kept elements.
            RemoveVhd(path);
            mVhds.Add(new Vhd { vhdId = Guid.NewGuid().ToString(), vhdName = name, vhdRoot = root, vhdPath = path, vhdDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), vhdSignature = signature, vhdCapacity = capacity, vhdAttachStatus = VhdAttachStatus.Attached });
            Save();
        }

        public void RemoveVhd(string path)
        {
            // Paths match case-insensitively, and the file is saved only when something was
            // removed.
            if (mVhds.RemoveAll(vhd => string.Equals(vhd.vhdPath, path, StringComparison.OrdinalIgnoreCase)) != 0)
            {
                Save();
            }
        }

        public void UpdateBootableVhdPath(string path)
        {
            mBootPath = path;
            Save();
        }

        private void Load()
        {
            if (!File.Exists(mListPath))
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(mListPath);
                // A missing vhdbootpath element leaves the boot path empty.
                mBootPath = doc.DocumentElement["vhdbootpath"]?.InnerText ?? string.Empty;
                DateTime oldest = DateTime.MaxValue;
                foreach (XmlNode node in doc.DocumentElement.SelectNodes("vhd"))
                {
                    // A missing child element throws, which is caught below; VHDs read before that
                    // node stay in the list. The capacity is parsed as hex, so
                    // "0x0000000040000000" gives 1073741824.
                    Vhd vhd = new Vhd
                    {
                        vhdId = node["vhdid"].InnerText,
                        vhdName = node["name"].InnerText,
                        vhdRoot = node["root"].InnerText,
                        vhdPath = node["path"].InnerText,
                        vhdDate = node["date"].InnerText,
                        vhdSignature = node["signature"].InnerText,
                        vhdCapacity = Convert.ToUInt64(node["capacity"].InnerText, 16),
                        vhdAttachStatus = (VhdAttachStatus)Convert.ToUInt32(node["attached"].InnerText),
                        vhdNode = node
                    };
                    mVhds.Add(vhd);
                    DateTime date;
                    // The earliest date wins, and on a tie the first VHD read is kept.
                    if (DateTime.TryParse(vhd.vhdDate, out date) && date < oldest)
                    {
                        oldest = date;
                        mOldestVhd = vhd.vhdPath;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("VhdList: Read " + mListPath + " exception error=" + ex.Message);
            }
        }

        // The value read for an element this list doesn't set, or the value of a new VHD
        private static string Kept(Vhd vhd, string name, string value)
        {
            // A new VHD (null node) or a missing element yields the default.
            return vhd.vhdNode?[name]?.InnerText ?? value;
        }

        private void Save()
        {
            try
            {
                // The document is rebuilt from scratch, so any element not listed below is dropped
                // from the file.
                XmlDocument doc = new XmlDocument();
                XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("vhdlist"));
                root.AppendChild(doc.CreateElement("vhdbootpath")).InnerText = mBootPath;
                foreach (Vhd vhd in mVhds)
                {
                    XmlElement node = (XmlElement)root.AppendChild(doc.CreateElement("vhd"));
                    string[,] values =
                    {
                        { "vhdid", vhd.vhdId }, { "name", vhd.vhdName }, { "root", vhd.vhdRoot }, { "path", vhd.vhdPath }, { "date", vhd.vhdDate },
                        { "signature", vhd.vhdSignature }, { "driveletters", Kept(vhd, "driveletters", string.Empty) }, { "parent", Kept(vhd, "parent", string.Empty) }, { "capacitystr", vhd.vhdCapacity.ToFileSize() },
                        { "capacity", "0x" + vhd.vhdCapacity.ToString("X16") }, { "filetotal", Kept(vhd, "filetotal", "0") }, { "bytetotal", Kept(vhd, "bytetotal", "0") }, { "bytespersector", Kept(vhd, "bytespersector", "512") },
                        { "attached", ((uint)vhd.vhdAttachStatus).ToString() }
                    };
                    for (int i = 0; i < values.GetLength(0); i++)
                    {
                        // Capacity is written as "0x" plus 16 hex digits, which Load reads back in
                        // base 16.
                        node.AppendChild(doc.CreateElement(values[i, 0])).InnerText = values[i, 1];
                    }
                }
                doc.Save(mListPath);
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the in-memory list keeps the change.
                mLog.LogError("VhdList: Save " + mListPath + " exception error=" + ex.Message);
            }
        }
    }
}
