/* ############################################################################
 * 
 * RestoreData performs external device management
 * 
 * Repository class implementation for devices. With this class we can get
 * a list of devices, find the backup device, and work with destination
 * device signatures as well as paths on devices. 
 * 
 * ##########################################################################*/


using Alphaleonis.Win32.Filesystem;

using BackupUtilities;
using BackupUtilities.Shared;

using RestoreData.Model;
using BackupSettings.Model;
using RestoreData.Resources;

using Shared;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Xml;

namespace RestoreData.DataAccess
{

    /// <summary>
    /// Reads the device list XML file into Devices objects and rebuilds the letter and signature
    /// lookups from it. ConvertJobItemsFromStringsToLetters then uses those lookups to turn
    /// signature-based job targets into drive-letter paths. The Set and Flush methods change single
    /// flags in the same XML file and save it back. LoadDevices must run before the conversion,
    /// because the conversion reads only the lookups that a load rebuilds.
    /// </summary>
    public class DeviceRepository
    {
        // Create global reference to app debug log
        private static Logging mAppLog = null;

        // Global lookup dictionary allowing access to specific device info based on the drive letter
        public static Dictionary<char, DeviceInterfaces> mDriveTypeLookup = new Dictionary<char, DeviceInterfaces>();
        /// <summary>
        /// Maps a drive letter to the partition signature built in LoadDevices: the device
        /// signature, a "-" and the partition's slot index, e.g. 'I' → "&lt;signature&gt;-1" for
        /// the second slot. Being static, it is shared by all instances, and each load replaces its
        /// contents.
        /// </summary>
        public static Dictionary<char, string> mPartitionLookup = new Dictionary<char, string>();
        /// <summary>
        /// Reverse of the partition lookup, from partition signature to drive letter. It is filled
        /// only from connected devices and keeps the first letter found for a signature.
        /// ConvertJobItemsFromStringsToLetters resolves target paths through this map alone.
        /// </summary>
        public static Dictionary<string, char> mDriveLetterLookup = new Dictionary<string, char>();

        /// <summary>
        /// Set to true by the constructor when its first load picks no source device; later loads
        /// do not change it.
        /// </summary>
        public bool mSourceNotFound = false;
        /// <summary>
        /// Count, rebuilt by each LoadDevices call, of returned devices that are both connected and
        /// marked for full system backup.
        /// </summary>
        public int mConnectedCount = 0;
        /// <summary>
        /// Filled by the constructor's load. Later LoadDevices calls return a new collection and
        /// leave this field as it is unless the caller assigns the result.
        /// </summary>
        public ObservableCollection<Devices> _devices;
        private Devices _SourceDevicePtr;
        public Devices mSourceDevicePtr
        {
            get { return (_SourceDevicePtr); }
            set
            {
                _SourceDevicePtr = value;
                // Only a non-null device with drive letters updates the shared source letters in
                // GetSpecialFolderPath. Assigning null, as LoadDevices does before it
                // re-identifies the source, leaves the previous letters in place.
                if ((value != null) && (value.DeviceLetters != null))
                    GetSpecialFolderPath.mSourceDriveLetters = value.DeviceLetters;
            }
        }
        /// <summary>
        /// Set during a load to the last device that is flagged as target or, in flash-drive mode,
        /// whose id equals mFlashDeviceId. A load does not clear it first, so it keeps its old
        /// value when no device qualifies.
        /// </summary>
        public Devices mTargetDevicePtr { set; get; }
        /// <summary>
        /// Compared against each device's signature during loading; a device with this signature
        /// becomes the source even when its source flag is 0.
        /// </summary>
        public string mSourceDeviceSig { set; get; }
        public string mTargetDeviceSig { set; get; }
        /// <summary>
        /// Device id matched during flash-drive-only loads to choose the target device.
        /// </summary>
        public string mFlashDeviceId { set; get; }
        /// <summary>
        /// Signature → device for every device LoadDevices returns, plus the source device, which
        /// is kept out of the returned list.
        /// </summary>
        public Dictionary<string, Devices> mDeviceSigLookup = new Dictionary<string, Devices>();
        /// <summary>
        /// Signature → device for every device read from the file, including those rejected by the
        /// filters.
        /// </summary>
        public Dictionary<string, Devices> mAllDeviceSigLookup = new Dictionary<string, Devices>();


        // ########################## CONSTRUCTOR #################################
        public DeviceRepository(Logging log)
        {
            // Stored in a static field, so the log from the most recently built repository is the
            // one every instance writes to.
            mAppLog = log;

            // Clear the target and source signatures. It will be set in LoadDevices and if user
            // begins a device backup.
            mTargetDeviceSig = String.Empty;
            mSourceDeviceSig = String.Empty;
            // Assigning null through the property leaves GetSpecialFolderPath's source letters
            // untouched; see the setter.
            mSourceDevicePtr = null;

            // Load all connected devices
            _devices = LoadDevices(false, false, false);
            // LoadDevices returns null only when the device list file never appears. In that case
            // _devices is null here and no source is set.
            if (mSourceDevicePtr == null)
                mSourceNotFound = true;
        }

        // ########################## METHOD #################################

        public bool ContainsDevice(Devices device)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            // Membership follows the collection's Contains, so a match depends on how Devices
            // defines equality. If the first load gave up waiting for the file, _devices is null
            // at this point.
            return _devices.Contains(device);
        }


        // ######################### METHOD ################################
        // fastest way to cast items in bulk with a new List 

        public List<Devices> GetDevices()
        {
            // Returns a new list holding the same items, so callers can add or remove entries
            // without changing the repository's collection.
            return new List<Devices>(_devices);
        }


        // ######################### METHOD ################################
        // ### Most important method to parse the device list xml file : Load all devices 


        public ObservableCollection<Devices> LoadDevices(bool flashDrivesOnly, bool allowDisconnected, bool ignoreSource)
        {
            // This local shadows the field of the same name; the method fills and returns it
            // without touching the field.
            ObservableCollection<Devices> _devices = null;

            allowDisconnected = true;
            try
            {
                // Polls for the list file up to ten times, 500 ms apart, about five seconds in
                // all. After the tenth miss it sleeps once more, logs, shows an error box and
                // returns null. That return skips the empty-collection fallback, so this is the
                // only case in which callers get null.
                for (int i = 10; i > 0; i--)
                {
                    if (File.Exists(Logging.GetDeviceListPath()))
                        break;
                    Thread.Sleep(500);
                    if (i == 1)
                    {
                        mAppLog.LogError("LoadDevices: No device list was created.");
                        MessageBox.Show(AppStrings.Errors_NoDeviceList);
                        return null;
                    }
                }

                // Created with the name "DeviceList" and 3000, and disposed by the using block
                // once the read ends. SetBackupDevice and the Flush methods open the same name
                // around their edits, while GetSelectionDevice reads without it.
                SingleGlobalInstance siDeviceList = new SingleGlobalInstance("DeviceList", 3000);
                using (siDeviceList)
                {
                    // Reset before parsing so the count covers only this load; a parse failure
                    // leaves it at whatever was counted before the failure.
                    mConnectedCount = 0;
                    using (XmlTextReader reader = new XmlTextReader(Logging.GetDeviceListPath()))
                    {
                        // Stops the reader from resolving external resources, such as DTDs, that
                        // the file refers to.
                        reader.XmlResolver = null;

                        /* Sample XML structure created by RebuildDeviceList.vbs script 
                        *
                        * <?xml version="1.0" encoding="utf-8"?>
                        * <devicelist date="Monday, August 11, 2008" time="8:14 PM">
                        * <devicecount>1</devicecount>
                        * <device>
                           <rank>1</rank>
                           <deviceid>\\?\USBStor#Disk&amp;Ven_WD_My&amp;Prod_Book_ES_12D1&amp;Rev_5601#AC48BAE4260411B6D119#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}</deviceid>
                           <alternateid> </alternateid>
                           <signature>USBStor_WD_My_Book_ES_12D15601AC48BAE4260411B6D119_1-6</signature>
                           <model>WD My Book ES 12D1 USB Device</model>
                           <driveletters>HIK</driveletters>
                           <capacity>500103450112</capacity>
                           <capacitystr>500,103,450,112</capacitystr>
                           <bytespersector>512</bytespersector>
                           <schedulestring/>
                           <writecache>1</writecache>
                           <usedspace>0%</usedspace>
                           <interface>USBSTOR</interface>
                           <type>4</type>
                           <connected>1</connected>
                           <disabledevice>0</disabledevice>
                           <autolaunch>0</autolaunch>
                           <driverinstall>0</driverinstall>
                           <source>0</source>
                           <backup>0</backup>
                        </device>
                        ...
                        </devicelist>
                        */

                        try
                        {
                            // Clear the drive letter lookup dictionary. It will be build anew in this method.
                            mDriveTypeLookup.Clear();
                            // The letter maps are static and shared by all instances, so a load
                            // through any repository resets them for every one. Clearing them all
                            // keeps entries from an earlier load out of the new state.
                            mPartitionLookup.Clear();
                            mDriveLetterLookup.Clear();
                            mDeviceSigLookup.Clear();
                            mAllDeviceSigLookup.Clear();

                            // With ignoreSource set, the current source is kept and the source
                            // check below is skipped, so the source device comes back in the list
                            // like any other device.
                            if (!ignoreSource)
                                // Clear the source device. We re-identify it here during load.
                                mSourceDevicePtr = null;

                            // New collection of potential backup or source devices that will be returned to the caller.
                            _devices = new ObservableCollection<Devices>();

                            // The whole file is loaded through the reader into a DOM, and later
                            // reads use element indexers on it.
                            XmlDocument xdoc = new XmlDocument();
                            xdoc.Load(reader);

                            XmlElement devicesRoot = xdoc.DocumentElement;
                            // The loop runs devicecount times, walking sibling nodes, and relies
                            // on this number. If the count is larger than the real number of
                            // device elements, the walk reaches a null node, the catch below takes
                            // the exception, and only part of the list is loaded.
                            uint deviceCount = Convert.ToUInt32(devicesRoot["devicecount"].InnerXml);
                            XmlNode deviceNode = devicesRoot["device"];

                            // A count of zero returns an empty collection, with all lookups left
                            // empty.
                            if (deviceCount > 0)
                            {
                                for (int i = 0; i < deviceCount; i++)
                                {
                                    // The first pass uses the first device element and each later
                                    // pass moves to the next sibling, so device elements have to
                                    // follow one another directly.
                                    if (i != 0)
                                        deviceNode = deviceNode.NextSibling;

                                    // The dump reads every child element by name. A device without
                                    // one of them throws here, or when the device is built, and
                                    // the rest of the list is dropped.
                                    if (Logging.IsDetailedLogging)
                                    {
                                        mAppLog.LogText("LoadDevices: Device ID           =" + deviceNode["deviceid"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Alternate ID =" + deviceNode["alternateid"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Sig          =" + deviceNode["signature"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Model        =" + deviceNode["model"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Letters      =" + deviceNode["driveletters"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Capacity     =" + deviceNode["capacity"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device CapacityStr  =" + deviceNode["capacitystr"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Bytes/Sector =" + deviceNode["bytespersector"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Schedule Str =" + deviceNode["schedulestring"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Write cache  =" + deviceNode["writecache"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Used Space   =" + deviceNode["usedspace"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Interface    =" + deviceNode["interface"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Type         =" + deviceNode["type"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Connected    =" + deviceNode["connected"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Protected    =" + deviceNode["disabledevice"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device AutoLaunch   =" + deviceNode["autolaunch"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device DriverInstall=" + deviceNode["driverinstall"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Source       =" + deviceNode["source"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Target       =" + deviceNode["backup"].InnerText);
                                    }


                                    // Built from the inner text of nineteen child elements, taken
                                    // in the order shown in the sample; each value is handed to
                                    // CreateDevice as text.
                                    Devices device = Devices.CreateDevice(
                                                deviceNode["deviceid"].InnerText,
                                                deviceNode["alternateid"].InnerText,
                                                deviceNode["signature"].InnerText,
                                                deviceNode["model"].InnerText,
                                                deviceNode["driveletters"].InnerText,
                                                deviceNode["capacity"].InnerText,
                                                deviceNode["capacitystr"].InnerText,
                                                deviceNode["bytespersector"].InnerText,
                                                deviceNode["schedulestring"].InnerText,
                                                deviceNode["writecache"].InnerText,
                                                deviceNode["usedspace"].InnerText,
                                                deviceNode["interface"].InnerText,
                                                deviceNode["type"].InnerText,
                                                deviceNode["connected"].InnerText,
                                                deviceNode["disabledevice"].InnerText,
                                                deviceNode["autolaunch"].InnerText,
                                                deviceNode["driverinstall"].InnerText,
                                                deviceNode["source"].InnerText,
                                                deviceNode["backup"].InnerText);

                                    // Get partition letters associated with the device and create dictionary of partition letter and partition index

                                    int pIndex = -1;
                                    // Blank entries among the partition letters are skipped but
                                    // still counted.
                                    foreach (char pLetter in device.GetPartitionLetters())
                                    {
                                        // The index advances before the blank check, so blank
                                        // slots still use up a number: letters 'H', ' ', 'K' give
                                        // signatures ending in -0 and -2.
                                        pIndex++;
                                        // When disconnected devices are not allowed, a device that
                                        // is disconnected or unavailable adds no letters at all.
                                        if ((!allowDisconnected) && (!device.IsDeviceConnected || device.UnavailableDevice))
                                            break;

                                        if (pLetter == ' ')
                                            continue;

                                        // A letter seen earlier keeps its entry unless the current
                                        // device is connected, in which case the current device
                                        // replaces it. If two disconnected devices share a letter,
                                        // the first one's type stays.
                                        if (mDriveTypeLookup.ContainsKey(pLetter))
                                            if (device.IsDeviceConnected)
                                                mDriveTypeLookup.Remove(pLetter);
                                        if (!mDriveTypeLookup.ContainsKey(pLetter))
                                            mDriveTypeLookup.Add(pLetter, device.DeviceType);

                                        // Example: signature "USBStor_X" with pIndex 2 gives
                                        // "USBStor_X-2", the key form used by the drive letter
                                        // lookup and by job targets.
                                        String signature = device.DeviceSignature + "-" + pIndex.ToString();
                                        // Same replace-if-connected rule as for the type lookup.
                                        if (mPartitionLookup.ContainsKey(pLetter))
                                            if (device.IsDeviceConnected)
                                                mPartitionLookup.Remove(pLetter);
                                        if (!mPartitionLookup.ContainsKey(pLetter))
                                            mPartitionLookup.Add(pLetter, signature);

                                        // Only connected devices enter the reverse map, and if a
                                        // signature repeats, the first letter wins.
                                        if (device.IsDeviceConnected && !mDriveLetterLookup.ContainsKey(signature))
                                            mDriveLetterLookup.Add(signature, pLetter);
                                    }

                                    // A device enters the result only if disconnected devices are
                                    // allowed, or if it is connected and available. Otherwise it
                                    // is only logged, though it is still recorded in the
                                    // all-devices lookup at the end of the loop.
                                    if ((allowDisconnected) || (device.IsDeviceConnected && !device.UnavailableDevice))
                                    {
                                        // Flash mode rejects any device that is not removable
                                        // media; a rejected device still goes into the all-devices
                                        // lookup.
                                        if ((flashDrivesOnly == true) && (!device.IsRemovableMedia))
                                        {
                                            if (Logging.IsDetailedLogging)
                                            {
                                                mAppLog.LogText("LoadDevices: Device rejected -> flashDrivesOnly=" + flashDrivesOnly.ToString() +
                                                    ", dev.IsRemovableMedia=" + device.IsRemovableMedia.ToString() +
                                                    ", dev.DeviceSource=" + device.DeviceSource.ToString() +
                                                    ", dev.VhdDevice=" + device.VhdDevice.ToString());
                                            }
                                        }
                                        else
                                        {
                                            // Set if device is to be included with full system backup. At least one
                                            // device in the selection devices collection must have this option
                                            // set to true so that full system is checked during a backup.

                                            device.IsFullSystemDevice = true;

                                            // IsFullSystemDevice starts true and three rules can
                                            // switch it off. The first compares DeviceCapacity ×
                                            // DeviceBytesPerSector with 27,000,000,000: e.g.
                                            // 50,000,000 × 512 = 25,600,000,000 is below that, so
                                            // outside flash mode the device is not full-system.
                                            // The second rule is an else-if, checked only when the
                                            // first did not apply: removable media in the
                                            // executive configuration under the CMS skin.
                                            if ((device.DeviceCapacity * device.DeviceBytesPerSector < 27000000000) && (!flashDrivesOnly))
                                                device.IsFullSystemDevice = false;
                                            else if (BackupConfig.Instance.ConfigExecutiveSoftware && device.IsRemovableMedia && SkinSettingsAccess.IsCmsUi)
                                                device.IsFullSystemDevice = false;

                                            // Third rule, independent of the first two: in the
                                            // cloning configuration, removable media is switched
                                            // off except in flash mode.
                                            if (device.IsRemovableMedia && BackupConfig.Instance.ConfigCloningSoftware)
                                            {
                                                if (!flashDrivesOnly)
                                                    // Cloning software does not include backup devices in default destination selection List
                                                    device.IsFullSystemDevice = false;
                                            }

                                            // The source is matched by the stored signature or by
                                            // the file's source flag. It goes into both signature
                                            // lookups and stays out of the list. The continue also
                                            // skips the all-devices add at the end of the loop,
                                            // which is why it is added here.
                                            if (!ignoreSource)
                                                if ((device.DeviceSignature == mSourceDeviceSig) || (device.DeviceSource))
                                                {
                                                    mSourceDevicePtr = device;
                                                    if (!mDeviceSigLookup.ContainsKey(device.DeviceSignature))
                                                        mDeviceSigLookup.Add(device.DeviceSignature, device);
                                                    if (!mAllDeviceSigLookup.ContainsKey(device.DeviceSignature))
                                                        mAllDeviceSigLookup.Add(device.DeviceSignature, device);
                                                    continue;
                                                }

                                            // A later qualifying device overwrites an earlier one,
                                            // so the target is the last such device in file order.
                                            if ((device.DeviceTarget) || ((flashDrivesOnly) && (device.DeviceId == mFlashDeviceId)))
                                            {
                                                mTargetDeviceSig = device.DeviceSignature;
                                                mTargetDevicePtr = device;
                                            }

                                            _devices.Add(device);
                                            // Adding a signature already in the lookup throws; the
                                            // catch below logs it, and the devices added so far
                                            // are returned.
                                            mDeviceSigLookup.Add(device.DeviceSignature, device);

                                            // Only connected full-system devices count, so
                                            // removable devices switched off by the rules above
                                            // are left out.
                                            if ((device.IsDeviceConnected) && (device.IsFullSystemDevice))
                                                mConnectedCount++;
                                        }
                                    }
                                    else
                                    {
                                        if (Logging.IsDetailedLogging)
                                        {
                                            mAppLog.LogText("LoadDevices: Device rejected -> allowDisconnected=" + allowDisconnected.ToString() +
                                                ", dev.IsDeviceConnected=" + device.IsDeviceConnected.ToString() +
                                                ", dev.UnavailableDevice=" + device.UnavailableDevice.ToString() +
                                                ", BackupConfig.Instance.ConfigSurvivalSoftware=" + BackupConfig.Instance.ConfigSurvivalSoftware.ToString());
                                        }
                                    }

                                    // Every device read, accepted or not, lands here except a
                                    // source taken above. A repeated signature throws here in the
                                    // same way as the lookup add above.
                                    mAllDeviceSigLookup.Add(device.DeviceSignature, device);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parsing error ends the load here. The collection and lookups keep
                            // what was built before the failure.
                            mAppLog.LogError("LoadDevices: XmlReader section exception error=" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Catches failures outside the parsing block, such as opening the file; _devices
                // may still be null at this point.
                mAppLog.LogError("LoadDevices: Exception error=" + exp.Message);
            }

            // Every path except the wait timeout returns a collection, which is empty when nothing
            // was parsed.
            return _devices ?? new ObservableCollection<Devices>();
        }


        // ############################### METHOD #################################

        public void ConvertJobItemsFromStringsToLetters()
        {
            // No job list loaded means there is nothing to convert.
            if (BackupJobRepository.Inst.mJobs == null)
                return;

            // First pass: rewrites each job's list of unique targets, skipping ISO targets.
            foreach (BackupJobs job in BackupJobRepository.Inst.mJobs)
            {
                for (int i = 0; i < job.mUniqueTargets.Count; i++)
                {
                    String nextSignature = String.Empty;

                    // Do not modify ISO target paths, leave passed in target path unaltered.
                    if (BackupUtil.BackupTargetType(job.mUniqueTargets[i]) == BackupUtil.TargetPathType.ISO)
                        continue;

                    // Signature form: longer than 12 characters, '-' at index 8, and no leading
                    // backslash. The key is the first 38 characters, or the whole string when it
                    // is shorter.
                    if ((job.mUniqueTargets[i].Length > 12) && (job.mUniqueTargets[i][8] == '-') &&
                        (job.mUniqueTargets[i][0] != '\\'))
                    {
                        nextSignature = job.mUniqueTargets[i].Substring(0, Math.Min(38, job.mUniqueTargets[i].Length));

                        // A blank letter in the lookup means the partition has no letter, so the
                        // target is left unchanged.
                        if ((mDriveLetterLookup.ContainsKey(nextSignature)) && (mDriveLetterLookup[nextSignature] != ' '))
                        {
                            // Example: a 38-character key followed by "\Backups" that resolves to
                            // 'H' becomes "H:\Backups", because Substring(39) drops the separator
                            // at index 38. A target made only of the key becomes "H:\".
                            if (job.mUniqueTargets[i].Length <= 38)
                                job.mUniqueTargets[i] = mDriveLetterLookup[nextSignature].ToString() + ":\\";
                            else
                                job.mUniqueTargets[i] = mDriveLetterLookup[nextSignature].ToString() + ":\\" + job.mUniqueTargets[i].Substring(39);
                        }
                    }
                    else if (job.mUniqueTargets[i].StartsWith("0x") || job.mUniqueTargets[i].StartsWith("\\\\?\\"))
                    {
                        // try 12 characters for signature, then the part up to the next backslash
                        int pathLength = 12;
                        // Second form, with a "0x" or "\\?\" prefix. The 12-character prefix is
                        // tried first; if it is unknown, the key runs up to the first backslash
                        // after index 4, e.g. "\\?\Volume{id}\Data" gives "\\?\Volume{id}". If
                        // neither key is known, the target stays as it is.
                        nextSignature = job.mUniqueTargets[i].Substring(0, pathLength);
                        if (!mDriveLetterLookup.ContainsKey(nextSignature))
                        {
                            // Substring(4) skips the prefix's own backslashes, and adding 4 turns
                            // the position found back into an index in the full string. With no
                            // later backslash, IndexOf gives -1 and the key becomes the first
                            // three characters.
                            pathLength = job.mUniqueTargets[i].Substring(4).IndexOf('\\') + 4;
                            nextSignature = job.mUniqueTargets[i].Substring(0, pathLength);
                            if (!mDriveLetterLookup.ContainsKey(nextSignature))
                                continue;
                        }

                        if ((mDriveLetterLookup[nextSignature] != ' ') && (mDriveLetterLookup.ContainsKey(nextSignature)))
                        {
                            // Substring(pathLength + 1) skips the backslash after the key, so
                            // "<key>\Data" with letter 'H' gives "H:\Data".
                            if (job.mUniqueTargets[i].Length <= pathLength)
                                job.mUniqueTargets[i] = mDriveLetterLookup[nextSignature].ToString() + ":\\";
                            else
                                job.mUniqueTargets[i] = mDriveLetterLookup[nextSignature].ToString() + ":\\" + job.mUniqueTargets[i].Substring(pathLength + 1);
                        }

                        // Dropping the last two characters removes a single-digit "-N" partition
                        // suffix and leaves the device signature. For a known device that is not
                        // connected, the target's first character is lowercased.
                        nextSignature = nextSignature.Remove(nextSignature.Length - 2, 2);
                        if (mDeviceSigLookup.ContainsKey(nextSignature))
                        {
                            if (!mDeviceSigLookup[nextSignature].IsDeviceConnected)
                                job.mUniqueTargets[i] = Char.ToLower(job.mUniqueTargets[i][0]).ToString() + job.mUniqueTargets[i].Substring(1);
                        }
                    }
                }
            }


            // Second pass: applies the same forms to every item's TargetPath, skipping cloud
            // backup jobs entirely.
            foreach (BackupJobs job in BackupJobRepository.Inst.mJobs)
            {
                if (job.IsCloudBackup)
                    continue;

                foreach (BackupJobItem item in job)
                {
                    // Each item has its own try, so an item whose path is shorter than the offsets
                    // used below only logs an error, and the remaining items are still processed.
                    try
                    {
                        String nextSignature = String.Empty;
                        // Do not modify ISO target paths, leave passed in target path unaltered.
                        if (BackupUtil.BackupTargetType(item.TargetPath) == BackupUtil.TargetPathType.ISO)
                            continue;

                        // Here there is no leading-backslash check, and the key is always the
                        // first 38 characters.
                        if ((item.TargetPath.Length > 12) && (item.TargetPath[8] == '-'))
                        {
                            nextSignature = item.TargetPath.Substring(0, 38);


                            if (mDriveLetterLookup.ContainsKey(nextSignature))
                                if (mDriveLetterLookup[nextSignature] != ' ')
                                {
                                    // With no backslash, the target is the drive root.
                                    if (item.TargetPath.IndexOf("\\") == -1)
                                        item.TargetPath = mDriveLetterLookup[nextSignature].ToString() + ":\\";
                                    else
                                    {
                                        // Keeps everything from the first backslash on, so
                                        // "<key>\Backups" becomes "H:\Backups".
                                        String tempStr = item.TargetPath.Remove(0, item.TargetPath.IndexOf("\\"));
                                        item.TargetPath = mDriveLetterLookup[nextSignature].ToString() + ":" + tempStr;
                                    }
                                }
                        }
                        else if ((item.TargetPath.Substring(0, 2) == "0x") || (item.TargetPath.Substring(0, 4) == "\\\\?\\"))
                        {
                            // try 12 characters for signature, then the part up to the next backslash
                            int pathLength = 12;
                            nextSignature = item.TargetPath.Substring(0, pathLength);
                            if (!mDriveLetterLookup.ContainsKey(nextSignature))
                            {
                                pathLength = item.TargetPath.Substring(4).IndexOf('\\') + 4;
                                nextSignature = item.TargetPath.Substring(0, pathLength);
                                if (!mDriveLetterLookup.ContainsKey(nextSignature))
                                    continue;
                            }

                            if (mDriveLetterLookup.ContainsKey(nextSignature))
                                if (mDriveLetterLookup[nextSignature] != ' ')
                                {
                                    if (item.TargetPath.IndexOf("\\") == -1)
                                        item.TargetPath = mDriveLetterLookup[nextSignature].ToString() + ":\\";
                                    else
                                    {
                                        // Removes exactly the key and keeps the backslash after
                                        // it, giving the same form as the first pass.
                                        String tempStr = item.TargetPath.Remove(0, pathLength);
                                        item.TargetPath = mDriveLetterLookup[nextSignature].ToString() + ":" + tempStr;
                                    }
                                }

                            // Same suffix removal and lowercasing as in the first pass.
                            nextSignature = nextSignature.Remove(nextSignature.Length - 2, 2);
                            if (mDeviceSigLookup.ContainsKey(nextSignature))
                                if (!mDeviceSigLookup[nextSignature].IsDeviceConnected)
                                    item.TargetPath = Char.ToLower(item.TargetPath[0]).ToString() + item.TargetPath.Substring(1);
                        }
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("ConvertJobItemsFromStringsToLetters: Exception Error=" + ex.Message);
                    }
                }
            }
        }


        // ###################################### Method ##########################################
        // Check device node for which device is selected as backup destination 

        public String GetSelectionDevice()
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(Logging.GetDeviceListPath());

            XmlNode deviceNode = xdoc.DocumentElement["device"];
            // Reads the file without the DeviceList instance that the editing methods open.
            // Returns the signature of the first device element whose backup flag is "1", or an
            // empty string when there is none.
            while (deviceNode != null)
            {
                if (deviceNode["backup"].InnerText == "1")
                {
                    mAppLog.LogText("GetSelectionDevice: Target device=" + deviceNode["signature"].InnerText);
                    return deviceNode["signature"].InnerText;
                }
                deviceNode = deviceNode.NextSibling;
            }

            mAppLog.LogText("GetSelectionDevice: Target device not found=");
            return String.Empty;
        }


        // ###################################### Method ###################################

        public void SetBackupDevice(String device)
        {
            // The document is created inside the try and saved in the finally, so flags changed
            // before an exception are still written.
            XmlDocument xdoc = null;

            SingleGlobalInstance siDeviceList = new SingleGlobalInstance("DeviceList", 3000);
            using (siDeviceList)
            {
                try
                {
                    xdoc = new XmlDocument();
                    xdoc.Load(Logging.GetDeviceListPath());

                    XmlNode deviceNode = xdoc.DocumentElement["device"];
                    while (deviceNode != null)
                    {
                        // Every node with the given signature gets backup 1 and every other node
                        // that had 1 is reset. If no signature matches, all backup flags end up 0.
                        if (deviceNode["signature"].InnerText == device)
                        {
                            deviceNode["backup"].InnerText = "1";
                        }
                        else
                        {
                            if (deviceNode["backup"].InnerText == "1")
                                deviceNode["backup"].InnerText = "0";
                        }

                        deviceNode = deviceNode.NextSibling;
                    }
                }
                catch (Exception exp)
                {
                    mAppLog.LogError("SetVhdAsSource: Exception Error=" + exp.Message);
                }
                finally
                {
                    xdoc.Save(Logging.GetDeviceListPath());
                }
            }
        }


        // ###################################### METHOD ##################################

        public void FlushSelectionDevice(String srcSignature, String trgSignature,
                                        Boolean? trgAutoLaunch, Boolean? trgDriverInstalled)
        {
            // Here the save is inside the try, so an exception during the walk leaves the file
            // unchanged.
            SingleGlobalInstance siDeviceList = new SingleGlobalInstance("DeviceList", 3000);
            using (siDeviceList)
            {
                try
                {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.Load(Logging.GetDeviceListPath());

                    XmlNode deviceNode = xdoc.DocumentElement["device"];
                    while (deviceNode != null)
                    {
                        // An empty target signature leaves every backup flag as it is. Otherwise
                        // only exact matches get 1, and every other node gets 0.
                        if (trgSignature != String.Empty)
                        {
                            if (deviceNode["signature"].InnerText.Equals(trgSignature))
                            {
                                deviceNode["backup"].InnerText = "1";
                                mAppLog.LogText("FlushSelectionDevice: target device=" + deviceNode["model"].InnerText);
                                // A null value leaves the stored autolaunch or driverinstall flag
                                // unchanged.
                                if (trgAutoLaunch.HasValue)
                                    deviceNode["autolaunch"].InnerText = trgAutoLaunch.Value ? "1" : "0";
                                if (trgDriverInstalled.HasValue)
                                    deviceNode["driverinstall"].InnerText = trgDriverInstalled.Value ? "1" : "0";
                            }
                            else
                            {
                                deviceNode["backup"].InnerText = "0";
                            }
                        }

                        // The same rule applies to the source flag, driven by srcSignature.
                        if (srcSignature != String.Empty)
                        {
                            if (deviceNode["signature"].InnerText.Equals(srcSignature))
                            {
                                deviceNode["source"].InnerText = "1";
                                mAppLog.LogText("FlushSelectionDevice: source device=" + deviceNode["model"].InnerText);
                            }
                            else
                            {
                                deviceNode["source"].InnerText = "0";
                            }
                        }

                        deviceNode = deviceNode.NextSibling;
                    }

                    xdoc.Save(Logging.GetDeviceListPath());
                    mAppLog.LogText("FlushSelectionDevice: Target device marked");
                }
                catch (Exception exp)
                {
                    mAppLog.LogError("FlushAutoLaunchChange: Exception error: " + exp.Message);
                }
            }
        }

        // ###################################### Method ################################

        public void FlushAutoLaunchChange(String signature, bool autoLaunch)
        {
            XmlDocument xdoc = null;

            SingleGlobalInstance siDeviceList = new SingleGlobalInstance("DeviceList", 3000);
            using (siDeviceList)
            {
                try
                {
                    xdoc = new XmlDocument();
                    xdoc.Load(Logging.GetDeviceListPath());

                    XmlNode deviceNode = xdoc.DocumentElement["device"];
                    // Walks to the first node with this signature. With no match, the walk reaches
                    // a null node and throws; the catch logs it, and the finally saves the
                    // document unchanged.
                    while (deviceNode["signature"].InnerText != signature)
                        deviceNode = deviceNode.NextSibling;

                    deviceNode["autolaunch"].InnerText = autoLaunch ? "1" : "0";
                }
                catch (Exception exp)
                {
                    mAppLog.LogError("FlushAutoLaunchChange: Exception error: " + exp.Message);
                }
                finally
                {
                    xdoc.Save(Logging.GetDeviceListPath());
                }
            }
        }


        // ###################################### Method ################################

        public void FlushDeviceProtectionChange(String devId, bool protect)
        {
            XmlDocument xdoc = null;

            SingleGlobalInstance siDeviceList = new SingleGlobalInstance("DeviceList", 3000);
            using (siDeviceList)
            {
                try
                {
                    xdoc = new XmlDocument();
                    xdoc.Load(Logging.GetDeviceListPath());

                    XmlNode deviceNode = xdoc.DocumentElement["device"];
                    // Same walk, keyed by device id, which sets the disabledevice flag;
                    // LoadDevices logs this flag as "Protected".
                    while (deviceNode["deviceid"].InnerText != devId)
                        deviceNode = deviceNode.NextSibling;

                    deviceNode["disabledevice"].InnerText = protect ? "1" : "0";
                }
                catch (Exception exp)
                {
                    mAppLog.LogError("FlushDeviceProtectionChange: Exception error: " + exp.Message);
                }
                finally
                {
                    xdoc.Save(Logging.GetDeviceListPath());
                }
            }
        }


        // ###################################### Method ##################################

        private static System.IO.Stream GetResourceStream(string resourceFile)
        {
            // Resolves the URI, relative or absolute, through the WPF application's resources; a
            // null result or null stream becomes an ApplicationException that names the file.
            System.Windows.Resources.StreamResourceInfo streamInfo =
            System.Windows.Application.GetResourceStream(new Uri(resourceFile, UriKind.RelativeOrAbsolute));

            if (streamInfo == null || streamInfo.Stream == null)
                throw new System.ApplicationException("Missing resource file: " + resourceFile);

            return streamInfo.Stream;
        }
    }
}
