/*
 * Builds a list of VHD records by merging VHD list XML files from the install location and from
 * the root of every drive, and can write the merged list back. LoadVhds holds a named global lock,
 * clears the list and total capacity, and calls LoadVhdsFromXml for each file. That reader
 * refreshes each record's attach state from the disk, adds only ids not yet seen and sums their
 * capacity. When the cloning setting is off and a drive file added a new VHD, FlushVhdListToXml
 * writes the merged list with the saved boot path to the install location.
 */
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using RestoreData.Model;
using BackupSettings.Model;
using BackupSettings.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;

namespace RestoreData.DataAccess
{
    public class VhdRepository
    {
        /// <summary>
        /// Taken from the main window when the singleton is first created.
        /// </summary>
        private static Logging mAppLog;
        private static VhdRepository Inst;
 
        /// <summary>
        /// Null until LoadVhds runs; VhdCount, Lookup, ContainsVhd and GetVhds need it loaded.
        /// </summary>
        public ObservableCollectionEx<Vhds> _vhds;
        /// <summary>
        /// Read only from the install-location list and written back by FlushVhdListToXml;
        /// drive-root lists never change it.
        /// </summary>
        public string mVhdBootPath = string.Empty;
        /// <summary>
        /// Sum of the capacities of VHDs added in the current load; reset to 0 at the start of
        /// LoadVhds.
        /// </summary>
        public ulong mVhdCapacity = 0;
        /// <summary>
        /// MainWindow.Instance must exist on first access, since its log is read without a null
        /// check.
        /// </summary>
        public static VhdRepository Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new VhdRepository();
                    mAppLog = MainWindow.Instance.mAppLog;
                };

                return Inst;
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged = null;
        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Matches on the full VHD path, not the id; First throws InvalidOperationException when
        /// nothing matches.
        /// </summary>
        public Vhds Lookup(string vhdName)
        {
            return _vhds.First(x => x.VhdPath == vhdName);
        }

        public bool ContainsVhd(Vhds vhd)
        {
            if (vhd == null)
                throw new ArgumentNullException("vhd");

            return _vhds.Contains(vhd);
        }

        /// <summary>
        /// Before any load this yields a single null element instead of an empty sequence, so
        /// callers must handle null.
        /// </summary>
        public IEnumerable GetVhdBackups()
        {
            if (_vhds == null)
            {
                yield return null;
                yield break;
            }

            foreach (var backup in _vhds)
                yield return backup;
        }

        public int VhdCount
        {
            get { return _vhds.Count; }
        }

        public ulong AllVhdCapacity
        {
            get { return mVhdCapacity; }
            set { mVhdCapacity = value; }
        }

        /// <summary>
        /// A new list holding the same Vhds objects: callers can change the list without touching
        /// _vhds, but not the items.
        /// </summary>
        public List<Vhds> GetVhds()
        {
            return new List<Vhds>(_vhds);
        }

        public void LoadVhds()
        {
            // Reset outside the lock; LoadVhdsFromXml adds to it only for newly added VHDs.
            AllVhdCapacity = 0;

            using (new SingleGlobalInstance("VhdDeviceList", 3000))
            {
                _vhds = new ObservableCollectionEx<Vhds>();

                // With cloning software configured, only drive-root lists are read, the install
                // list and its boot path are skipped, and nothing is written back.
                if (BackupConfig.Instance.ConfigCloningSoftware)
                {
                    try
                    {
                        foreach (var s in Alphaleonis.Win32.Filesystem.DriveInfo.GetDrives())
                            LoadVhdsFromXml(s.Name + Logging.mVhdListName, false);
                    }
                    catch (Exception e)
                    {
                        mAppLog.LogError("LoadVhds: Exception error=" + e.Message);
                    }
                }
                else
                {
                    try
                    {
                        // default location as laid down by backup installer
                        bool update = false;
                        // Loaded first, so its records win over drive copies with the same id; its
                        // return value is dropped, so it never triggers a write-back by itself.
                        LoadVhdsFromXml(Logging.GetVhdListPath(), true);

                        // load from the vhd storage device
                        foreach (var s in Alphaleonis.Win32.Filesystem.DriveInfo.GetDrives())
                            update |= LoadVhdsFromXml(s.Name + Logging.mVhdListName, false);

                        if (update)
                            FlushVhdListToXml();
                    }
                    catch (Exception e)
                    {
                        mAppLog.LogError("LoadVhds: Exception error=" + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the install-location list with every record in _vhds; always returns true,
        /// and any writer exception goes to the caller.
        /// </summary>
        public bool FlushVhdListToXml()
        {
            var xmlWriter = new XmlTextWriter(Logging.GetVhdListPath(), Encoding.UTF8);
            xmlWriter.Formatting = Formatting.Indented;
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("vhdlist");

            xmlWriter.WriteElementString("vhdbootpath", mVhdBootPath);

            foreach (var vhd in _vhds)
            {
                xmlWriter.WriteStartElement("vhd");
                xmlWriter.WriteElementString("vhdid", vhd.VhdId);
                xmlWriter.WriteElementString("name", vhd.VhdName);
                xmlWriter.WriteElementString("root", vhd.VhdRoot);
                xmlWriter.WriteElementString("path", vhd.VhdPath);
                xmlWriter.WriteElementString("date", vhd.VhdDate);
                xmlWriter.WriteElementString("signature", vhd.VhdDeviceSignature);
                xmlWriter.WriteElementString("driveletters", vhd.VhdDriveLetters);
                // Parent is always written empty, whatever was read.
                xmlWriter.WriteElementString("parent", "");
                xmlWriter.WriteElementString("capacitystr", vhd.VhdCapacityStr);
                // Written as 0x plus 16 hex digits, e.g. 1073741824 becomes 0x0000000040000000.
                xmlWriter.WriteElementString("capacity", "0x"+vhd.VhdCapacity.ToString("X16"));
                xmlWriter.WriteElementString("filetotal", vhd.VhdFileTotal.ToString());
                xmlWriter.WriteElementString("bytetotal", vhd.VhdByteTotal.ToString());
                xmlWriter.WriteElementString("bytespersector", vhd.VhdBytesPerSector.ToString());
                // The attach status is written as its numeric enum value.
                xmlWriter.WriteElementString("attached", ((uint)vhd.VhdAttachStatus).ToString());
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
            xmlWriter.Close();
            return true;
        }

        private bool LoadVhdsFromXml(string path, bool installPath)
        {
            bool update = false;

            //Default path does not exist at first boot and because there is no config file, we need to do nothing yet
            if (!Alphaleonis.Win32.Filesystem.File.Exists(path))
                return false;

            // XmlResolver set to null stops the reader from resolving external resources such as
            // DTDs the file refers to.
            using (XmlReader reader = new XmlTextReader(path) { XmlResolver = null })
            {
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(reader);
                    XmlElement root = doc.DocumentElement;
                    
                    // get the boot path only for the default path                  
                    if (installPath && root["vhdbootpath"] != null)
                        mVhdBootPath = root["vhdbootpath"].InnerText;

                    // Walks siblings from the first vhd element until null; every sibling is read
                    // as a vhd, and one lacking a child element throws, ending this file with
                    // false.
                    for (XmlNode s = root["vhd"]; s != null; s = s.NextSibling)
                    {
                        mAppLog.LogText("LoadVhds: Vhd ID           =" + s["vhdid"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Name         =" + s["name"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Root         =" + s["root"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Path         =" + s["path"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Date         =" + s["date"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Signature    =" + s["signature"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Letters      =" + s["driveletters"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Parent       =" + s["parent"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd CapacityStr  =" + s["capacitystr"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Capacity     =" + s["capacity"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd File Total   =" + s["filetotal"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Byte Total   =" + s["bytetotal"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Bytes/Sector =" + s["bytespersector"].InnerText);
                        mAppLog.LogText("LoadVhds: Vhd Attach Status=" + s["attached"].InnerText);

                        var vhd = Vhds.CreateVhd(s["vhdid"].InnerText,
                                                 s["name"].InnerText,
                                                 s["root"].InnerText,
                                                 s["path"].InnerText,
                                                 s["date"].InnerText,
                                                 s["signature"].InnerText,
                                                 s["driveletters"].InnerText,
                                                 s["parent"].InnerText,
                                                 s["capacitystr"].InnerText,
                                                 s["capacity"].InnerText,
                                                 s["filetotal"].InnerText,
                                                 s["bytetotal"].InnerText,
                                                 s["bytespersector"].InnerText,
                                                 s["attached"].InnerText);

                        // The stored attached value is replaced by the current state: a missing
                        // file gives NotFound, otherwise Attached when IsFileinUse reports the
                        // file in use, else Detached.
                        if (Alphaleonis.Win32.Filesystem.File.Exists(vhd.VhdPath))
                            vhd.VhdAttachStatus = BackupUtil.IsFileinUse(new Alphaleonis.Win32.Filesystem.FileInfo(vhd.VhdPath)) ?
                                                                                           VhdAttachStatus.Attached :
                                                                                           VhdAttachStatus.Detached;
                        else
                            vhd.VhdAttachStatus = VhdAttachStatus.NotFound;
                        
                        // Records are deduplicated by id only; the first one loaded keeps its data
                        // and its capacity in the total.
                        var vhdAdded = _vhds.FirstOrDefault(x => x.VhdId == vhd.VhdId);

                        // add the vhd if not already added
                        if (vhdAdded == null)
                        {
                            _vhds.Add(vhd);
                            AllVhdCapacity += vhd.VhdCapacity;
                            update = true;                   
                        }
                    }
                }

                catch (Exception e)
                {
                    // Returns false even if records were added before the failure; those stay in
                    // _vhds but do not by themselves trigger a write-back.
                    mAppLog.LogError("LoadVhdsFromXml: Exception error=" + e.Message);
                    return false;
                }

                return update;
            }
        }
    }
}
