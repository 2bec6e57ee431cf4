/*
 * Holds the list of VHD backups read from one or more VHD list XML files, through one lazily
 * created shared instance. LoadVhds clears the list and the total capacity. Depending on the
 * cloning software setting, it then reads either the list file at the root of every drive or a
 * single configured file. LoadVhdsFromXml adds each entry whose id is not already listed and adds
 * its file size to AllVhdCapacity when the file exists. Once any VHD is added, it clears the
 * NoVhdsPresent flag in the main window settings. The other members read the loaded list.
 */
using System;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

using Alphaleonis.Win32.Filesystem;

using BackupUtilities;
using BackupSettings.Shared;

namespace BackupSettings.DataAccess
{
    using Model;

    public class VhdRepository
    {
        private static Logging mAppLog;
        private static VhdRepository Inst = null;
        /// <summary>
        /// Null until LoadVhds runs; VhdCount, GetVhds and ContainsVhd read it without a null
        /// check, while GetVhdBackups handles the null case.
        /// </summary>
        public ObservableCollectionEx<Vhds> _vhds = null;

        public static VhdRepository Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new VhdRepository();
                    mAppLog = MainWindow.mAppLog;
                }
                return Inst;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool ContainsVhd(Vhds vhd)
        {
            if (vhd == null)
            {
                throw new ArgumentNullException("vhd");
            }

            // Contains uses the default equality of Vhds, unlike the VhdId comparison used while
            // loading.
            return _vhds.Contains(vhd);
        }

        public IEnumerable GetVhdBackups()
        {
            // Without a loaded list the sequence holds a single null element rather than being
            // empty, so callers must skip null.
            if (_vhds == null)
            {
                yield return null;
                yield break;
            }
            foreach (Vhds vhd in _vhds)
            {
                yield return vhd;
            }
        }

        public int VhdCount { get { return _vhds.Count; } }
        public UInt64 AllVhdCapacity { get; set; }

        /// <summary>
        /// Return current list of VHDs as a generic list
        /// </summary>
        /// <returns></returns>
        public List<Vhds> GetVhds()
        {
            // A copy, so callers can change it without touching the observable collection.
            return new List<Vhds>(_vhds);
        }

        public void LoadVhds()
        {
            // The "VhdDeviceList" instance is held across every file read in this call.
            using (var mutex = new SingleGlobalInstance("VhdDeviceList", 3000))
            {
                _vhds = new ObservableCollectionEx<Vhds>();
                // Reset Vhd capacity once: every list file loaded adds its VHDs
                AllVhdCapacity = 0;

                // This flag represents when to display prompt to remount a VHD
                MainWindowBindingSettings.Instance.NoVhdsPresent = true;

                // With cloning software configured, every drive root is searched, e.g. a drive
                // named "D:\" gives "D:\" followed by mVhdListName. A failure while enumerating
                // ends the scan of the remaining drives but keeps the VHDs already added.
                if (BackupConfig.Instance.ConfigCloningSoftware)
                {
                    // iterate over all drives and load each Vhd archive volume
                    try
                    {
                        var drives = DriveInfo.GetDrives();
                        foreach (var drive in drives)
                        {
                            LoadVhdsFromXml(drive.Name + Logging.mVhdListName);
                        }
                    }
                    catch(Exception e)
                    {
                        mAppLog.LogError("LoadVhds: Exception error=" + e.Message);
                    }
                }
                else
                {
                    LoadVhdsFromXml(Logging.GetVhdListPath());
                }
            }
        }

        private bool LoadVhdsFromXml(string path)
        {
            // Returns false for a missing file or a document that fails to load, and true
            // otherwise even if some entries were skipped; LoadVhds ignores the result.
            if (!File.Exists(path))
            {
                return false;
            }

            using (XmlReader reader = new XmlTextReader(path))
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(reader);
                    // Starts at the first vhd element and walks its following siblings. A sibling
                    // lacking any of the fields read below throws and is skipped by the inner
                    // catch.
                    XmlNode vhdRoot = xDoc.DocumentElement["vhd"];

                    // Populate VHD section
                    for (XmlNode node = vhdRoot; node != null; node = node.NextSibling)
                    {
                        try
                        {
                            mAppLog.LogText("LoadVhds: Vhd ID           =" + node["vhdid"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Name         =" + node["name"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Root         =" + node["root"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Path         =" + node["path"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Date         =" + node["date"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Signature    =" + node["signature"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Letters      =" + node["driveletters"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Parent       =" + node["parent"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd CapacityStr  =" + node["capacitystr"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Capacity     =" + node["capacity"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd File Total   =" + node["filetotal"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Byte Total   =" + node["bytetotal"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Bytes/Sector =" + node["bytespersector"].InnerText);
                            mAppLog.LogText("LoadVhds: Vhd Attach Status=" + node["attached"].InnerText);

                            var loadedVhd = Vhds.CreateVhd(
                                node["vhdid"].InnerText,
                                node["name"].InnerText,
                                node["root"].InnerText,
                                node["path"].InnerText,
                                node["date"].InnerText,
                                node["signature"].InnerText,
                                node["driveletters"].InnerText,
                                node["parent"].InnerText,
                                node["capacitystr"].InnerText,
                                node["capacity"].InnerText,
                                node["filetotal"].InnerText,
                                node["bytetotal"].InnerText,
                                node["bytespersector"].InnerText,
                                node["attached"].InnerText);

                            // Make sure vhd not already in the current list
                            bool vhdFound = false;
                            // Entries are matched by VhdId, so when several drives list the same
                            // VHD only the first one read is kept and counted.
                            foreach (var vhd in _vhds)
                            {
                                if (vhd.VhdId == loadedVhd.VhdId)
                                {
                                    vhdFound = true;
                                    break;
                                }
                            }

                            if (!vhdFound)
                            {
                                _vhds.Add(loadedVhd);
                                // Capacity counts the actual file size on disk rather than the
                                // stored capacity field, and only for files that exist.
                                if (File.Exists(loadedVhd.VhdPath))
                                {
                                    AllVhdCapacity += (UInt64) new FileInfo(loadedVhd.VhdPath).Length;
                                }
                                // Cleared for every added VHD, even when its file is absent.
                                MainWindowBindingSettings.Instance.NoVhdsPresent = false;
                            }
                        }
                        catch (Exception e)
                        {
                            mAppLog.LogError("LoadVhdsFromXml: VHD loop exception error=" + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    mAppLog.LogError("LoadVhdsFromXml: Exception error=" + e.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
