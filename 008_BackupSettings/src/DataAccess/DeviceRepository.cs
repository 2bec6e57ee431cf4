#region Header Comments

/*
 
 The device repository class handles device enumeration processing
 
*/
#endregion
using System;
using System.Linq;
using System.Windows;
using BackupSettings.Model;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BackupUtilities;
using BackupUtilities.Shared;
using System.Xml;
using BackupSettings.Resources;

namespace BackupSettings.DataAccess
{
    /// <summary>
    /// Builds the device list from the shared device-list XML file, keeps signature and
    /// drive-letter lookup tables, and writes selection flags back into that file. The constructor
    /// runs LoadDevices once. Each later load rebuilds the static letter tables that
    /// ConvertJobItemsFromStringsToLetters reads when it turns stored sig-#, 0x and \\?\ job
    /// targets back into drive letters.
    /// </summary>
    public class DeviceRepository
    {
        /// <summary>
        /// Static, so every repository logs through the log passed to the most recent constructor.
        /// </summary>
        private static Logging mAppLog = null;
        /// <summary>
        /// Set only by the constructor, when its first LoadDevices finds no source device; later
        /// loads do not update it.
        /// </summary>
        public bool mSourceNotFound = false;
        /// <summary>
        /// Number of connected full-system drives accepted by the last LoadDevices; reset to zero
        /// at the start of each locked read.
        /// </summary>
        public int mConnectedCount = 0;

        /// <summary>
        /// The devices offered to the user: the network and VHD pseudo-devices plus accepted
        /// drives. The source drive is never in it; it goes only into the lookups and
        /// mSourceDevicePtr.
        /// </summary>
        public ObservableCollection<Devices> _devices;
        /// <summary>
        /// Drive letter to device type, rebuilt by each LoadDevices. It is static, so all instances
        /// share the same table.
        /// </summary>
        public static Dictionary<char, DeviceInterfaces> mDriveTypeLookup = new Dictionary<char, DeviceInterfaces>();
        /// <summary>
        /// Drive letter to sig-# string, which is the device signature, a '-', and the letter's
        /// position on that device.
        /// </summary>
        public static Dictionary<char, string> mPartitionLookup = new Dictionary<char, string>();
        /// <summary>
        /// The reverse of mPartitionLookup, from sig-# to drive letter.
        /// ConvertJobItemsFromStringsToLetters rewrites job targets through this table.
        /// </summary>
        public static Dictionary<string, char> mDriveLetterLookup = new Dictionary<string, char>();
        /// <summary>
        /// Signature to device for the pseudo-devices, the source and every drive added to the
        /// list; rejected drives are left out.
        /// </summary>
        public Dictionary<string, Devices> mDeviceSigLookup = new Dictionary<string, Devices>();
        /// <summary>
        /// Signature to device for every parsed drive, disconnected and rejected ones included,
        /// plus the pseudo-devices; only a skipped VHD host drive is missing.
        /// </summary>
        public Dictionary<string, Devices> mAllDeviceSigLookup = new Dictionary<string, Devices>();

        /// <summary>
        /// Captured once at construction. The "as" cast gives null when the application's main
        /// window is not a MainWindow. Several methods reach the main window's own repository
        /// through mMainWin.devices, and that repository may be a different instance from this one.
        /// </summary>
        public MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// The repository made last (null before the first one is made).
        /// </summary>
        public static DeviceRepository Instance { get; private set; }

        /// <summary>
        /// Initializes a new instance of the BackupSettings.DataAccess.DeviceRepository.cs class.
        /// </summary>
        public DeviceRepository(Logging log)
        {
            mAppLog = log;
            // The signatures are cleared before loading, so the first LoadDevices can pick the
            // source only from the file's source flag, not from a remembered signature. Instance
            // is assigned last, so while LoadDevices runs it still refers to the previous
            // repository, or to null.
            this.mTargetDeviceSig = String.Empty;
            mSourceDeviceSig = String.Empty;
            mSourceDevicePtr = null;
            _devices = LoadDevices(false, false, false);
            if (mSourceDevicePtr == null)
                mSourceNotFound = true;
            Instance = this;
        }
        public bool ContainsDevice(Devices device)
        {
            // Rejects null before the Contains check. The source device gives false here because
            // it is never placed in _devices.
            if (device == null)
                throw new ArgumentNullException("device");

            return _devices.Contains(device);
        }
        public List<Devices> GetDevices()
        {
            // Returns a copy, so callers can change the returned list without touching _devices,
            // and later changes to _devices do not show up in it.
            return new List<Devices>(_devices);
        }
        /// <summary>
        /// Parses the device-list file into a new collection and rebuilds all five lookups along
        /// the way. flashDrivesOnly keeps only removable media and marks every drive it keeps as
        /// full-system. allowDisconnected also admits devices that are not connected or are
        /// unavailable. ignoreSource stops any device from becoming the source, so that device is
        /// listed like any other. The method also sets mSourceDevicePtr, the target fields,
        /// mConnectedCount and the boot target page's NoDevicesConnected flag.
        /// </summary>
        public ObservableCollection<Devices> LoadDevices(bool flashDrivesOnly, bool allowDisconnected, bool ignoreSource)
        {
            ObservableCollection<Devices> devices = null;
            string bootableVhdDeviceSig = string.Empty;
            bool restoreProcessIsVhd = false;

            // Only a restore process makes this check. It reads the main window's existing
            // repository, and a null source pointer there counts as not being a VHD.
            if (MainWindow.ArgsIsRestoreProcess && this.mMainWin.devices != null)
            {
                if (this.mMainWin.devices.mSourceDevicePtr?.IsVhdDevice ?? false)
                {
                    // we are running in a VHD and we need to have the VHD as parent to the current source device
                    restoreProcessIsVhd = true;
                }
            }

            // load vhd host parent device id into bootableVhdDeviceSig if we are a VHD
            if (restoreProcessIsVhd)
            {
                try
                {
                    VhdList vhdList = new VhdList("", true, MainWindow.mAppLog);
                    if (vhdList != null && vhdList.mVhdList != null)
                    {
                        // Takes a slice of the bootable VHD name, from position 1 up to a point
                        // before its last '-', and picks the first listed VHD whose path contains
                        // that slice. When none matches, FirstOrDefault yields a pair with a null
                        // Value, and no host drive is skipped.
                        string bootVhdRoot = vhdList.mBootableVhd.Substring(1, vhdList.mBootableVhd.LastIndexOf('-') - 5);
                        var targetVhd = vhdList.mVhdList.FirstOrDefault(s => s.Value.vhdPath.Contains(bootVhdRoot));
                        BackupUtilities.VhdList.Vhd vhd = targetVhd.Value;
                        if (vhd != null)
                            bootableVhdDeviceSig = this.mMainWin.devices.mDeviceSigLookup[vhd.vhdRoot.Substring(0, vhd.vhdRoot.LastIndexOf('-'))].DeviceSignature;
                    }
                }
                catch (Exception ex) { MainWindow.mAppLog.LogError("LoadDevices: Exception error locating VHD host=" + ex.Message); }
            }

            try
            {
                //load devices from device list xml
                for (int i = 10; i > 0; i--)
                {
                    // Polls for the device-list file up to ten times, 500 ms apart, which is about
                    // 5 seconds in all. It then goes on even if the file never appeared, and the
                    // read below fails and is logged.
                    if ((Alphaleonis.Win32.Filesystem.File.Exists(Logging.GetDeviceListPath())))
                        break;
                    System.Threading.Thread.Sleep(500);
                }

                // Uses the same "DeviceList" name and 3000 value as SetBackupDevice and
                // SetVhdHostCapacity. GetSelectionDevice, FlushSelectionDevice and the
                // Flush*Change methods work on the file without it.
                using (new SingleGlobalInstance("DeviceList", 3000))
                {
                    // The boot page starts out as having no connected devices and the count at
                    // zero. Both change only when a connected full-system drive is added further
                    // down.
                    mMainWin.mBootTargetPage.NoDevicesConnected = true;
                    mConnectedCount = 0; // We remain pessimistic!

                    //update existing data
                    using (XmlReader reader = new XmlTextReader(Logging.GetDeviceListPath()))
                    {
                        try
                        {
                            // Every lookup and the source pointer are emptied before anything is
                            // added, so a reload never keeps entries for drives that have gone
                            // from the file. The first three tables are static, so this also
                            // empties the tables that every other instance reads.
                            mDriveTypeLookup.Clear();
                            mPartitionLookup.Clear();
                            mDriveLetterLookup.Clear();
                            mDeviceSigLookup.Clear();
                            mAllDeviceSigLookup.Clear();
                            this.mSourceDevicePtr = null;
                            // The collection is created inside the try. A failure before this line
                            // leaves devices null, and the method then returns a fresh empty
                            // collection.
                            devices = new ObservableCollection<Devices>();

                            // Network support code starts here
                            if (BackupConfig.Instance.ConfigExecutiveSoftware || BackupConfig.Instance.ConfigSurvivalSoftware || BackupConfig.Instance.ConfigExpressSoftware)
                            {
                                // Add network support
                                Devices dev = Devices.CreateDevice("", "", "0x87654321", AppStrings.ItemBrowser_NodeNetwork,
                                                                   "", "0", "", "0", "", "0", "0", AppStrings.ItemBrowser_NodeNetwork, "0x20", "0x10", "0", "0", "0", "0", "0", "0", "0");
                                // The network pseudo-device goes first in the list and into both
                                // signature lookups. It has no drive letters, so the letter tables
                                // are left untouched.
                                devices.Add(dev);
                                if (!mDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mDeviceSigLookup.Add(dev.DeviceSignature, dev);
                                if (!mAllDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mAllDeviceSigLookup.Add(dev.DeviceSignature, dev);
                            }
                            // Network support code ends here

                            // VHD support
                            if (BackupConfig.Instance.ConfigVhdAccess)
                            {
                                // When VHD access is configured, the VHD pseudo-device follows the
                                // network one. It too is listed and can be found by signature
                                // only.
                                Devices dev = Devices.CreateDevice("", "", "0x12345678", "VHD", "", "0", "", "0", "", "0", "0", "VHD", "0x10", "0x11", "0", "0", "0", "0", "0", "0", "0");
                                devices.Add(dev);
                                if (!mDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mDeviceSigLookup.Add(dev.DeviceSignature, dev);
                                if (!mAllDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mAllDeviceSigLookup.Add(dev.DeviceSignature, dev);
                            }

                            // Hard drive section
                            XmlDocument driveSettings = new XmlDocument();
                            driveSettings.Load(reader);
                            XmlElement xmlRoot = driveSettings.DocumentElement;
                            uint devCount = Convert.ToUInt32(xmlRoot["devicecount"].InnerXml);
                            XmlNode xmlSettings = xmlRoot["device"];
                            // load drive settings from xml into list
                            if (devCount > 0)
                            {
                                // The loop count comes from devicecount, not from counting device
                                // elements; each pass after the first steps to the next sibling. A
                                // count larger than the real number of elements reaches a null
                                // node and throws, and the catch keeps the devices already added.
                                for (int devLoop = 0; devLoop < devCount; devLoop++)
                                {
                                    if (devLoop != 0)
                                        xmlSettings = xmlSettings.NextSibling;
                                    // In a VHD restore, the drive that hosts the bootable VHD is
                                    // dropped before it reaches any list or lookup,
                                    // mAllDeviceSigLookup included.
                                    if (bootableVhdDeviceSig != string.Empty) // Found the host drive of the bootable VHD
                                    {
                                        if (xmlSettings["signature"].InnerText == bootableVhdDeviceSig)
                                            continue; // skip the VHD host drive when we are loading a VHD process
                                    }

                                    if (Logging.IsDetailedLogging)
                                    {
                                        mAppLog.LogText("LoadDevices: Device ID           =" + xmlSettings["deviceid"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Alternate ID =" + xmlSettings["alternateid"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Sig          =" + xmlSettings["signature"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Model        =" + xmlSettings["model"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Letters      =" + xmlSettings["driveletters"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Capacity     =" + xmlSettings["capacity"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device CapacityStr  =" + xmlSettings["capacitystr"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Bytes/Sector =" + xmlSettings["bytespersector"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Schedule Str =" + xmlSettings["schedulestring"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Write cache  =" + xmlSettings["writecache"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Used Space   =" + xmlSettings["usedspace"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Interface    =" + xmlSettings["interface"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Type         =" + xmlSettings["type"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Connected    =" + xmlSettings["connected"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Protected    =" + xmlSettings["disabledevice"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device AutoLaunch   =" + xmlSettings["autolaunch"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device DriverInstall=" + xmlSettings["driverinstall"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Source       =" + xmlSettings["source"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Target       =" + xmlSettings["backup"].InnerText);
                                        mAppLog.LogText("LoadDevices: VHD Host Capacity   =" + xmlSettings["vhdhostcap"].InnerText);
                                        mAppLog.LogText("LoadDevices: Device Disable      =" + xmlSettings["disabledevice"].InnerText);
                                    }
                                    // Create the device
                                    Devices dev = Devices.CreateDevice(xmlSettings["deviceid"].InnerText, xmlSettings["alternateid"].InnerText, xmlSettings["signature"].InnerText, xmlSettings["model"].InnerText, xmlSettings["driveletters"].InnerText,
                                                                        xmlSettings["capacity"].InnerText, xmlSettings["capacitystr"].InnerText, xmlSettings["bytespersector"].InnerText, xmlSettings["schedulestring"].InnerText,
                                                                        xmlSettings["writecache"].InnerText, xmlSettings["usedspace"].InnerText, xmlSettings["interface"].InnerText, xmlSettings["type"].InnerText,
                                                                        xmlSettings["connected"].InnerText, xmlSettings["disabledevice"].InnerText, xmlSettings["autolaunch"].InnerText,
                                                                        xmlSettings["driverinstall"].InnerText, xmlSettings["source"].InnerText, xmlSettings["backup"].InnerText, xmlSettings["vhdhostcap"].InnerText, xmlSettings["disabledevice"].InnerText);
                                    // partLoop starts at -1, so the first letter gets index 0. It
                                    // advances for every letter, blanks included, so the index
                                    // always matches the letter's position. Example: letters 'C'
                                    // then 'D' on signature S give "S-0" and "S-1".
                                    int partLoop = -1;

                                    // Add the device but not partitions
                                    foreach (char partitionLetter in dev.GetPartitionLetters())     // each partition on drive
                                    {
                                        partLoop++; // Used for sig-#

                                        // If not connected we will see signature only
                                        if (allowDisconnected || (dev.IsDeviceConnected && !dev.UnavailableDevice))
                                        {
                                            // A blank letter adds no entries, but it has already
                                            // used up an index, so the next letter's sig-# stays
                                            // aligned. For the type table, a connected device
                                            // takes a letter over from an earlier entry, while a
                                            // disconnected device only fills a letter that is
                                            // still free.
                                            if (partitionLetter != ' ')
                                            {
                                                // Find the drive type from the device to the partition letter
                                                if (mDriveTypeLookup.ContainsKey(partitionLetter) && dev.IsDeviceConnected)
                                                    mDriveTypeLookup.Remove(partitionLetter);
                                                if (!mDriveTypeLookup.ContainsKey(partitionLetter))
                                                    mDriveTypeLookup.Add(partitionLetter, dev.DeviceType);

                                            	// Find device sig-# from partition letter
                                            	string sigNumber = dev.DeviceSignature + "-" + partLoop;
                                                // The same rule holds for mPartitionLookup. Example:
                                                // a disconnected drive listed first with E is
                                                // replaced when a connected drive with E follows,
                                                // but a later disconnected drive with E leaves the
                                                // earlier entry in place. In mDriveLetterLookup the
                                                // first entry for a sig-# is kept.
                                                if (mPartitionLookup.ContainsKey(partitionLetter) && dev.IsDeviceConnected)
                                                    mPartitionLookup.Remove(partitionLetter);
                                                if (!mPartitionLookup.ContainsKey(partitionLetter))
                                                    mPartitionLookup.Add(partitionLetter, sigNumber);

                                                // Find partition letter from sig-#
                                                if (!mDriveLetterLookup.ContainsKey(sigNumber))
                                                    mDriveLetterLookup.Add(sigNumber, partitionLetter);
                                            }
                                        }
                                    }

                                    // This is the same connection test as in the letter loop, so
                                    // letters and list entries are recorded for the same devices.
                                    if (allowDisconnected || (dev.IsDeviceConnected && !dev.UnavailableDevice))
                                    {
                                        // In a flash-only load only removable media get past this
                                        // point. Each accepted drive then gets its full-system
                                        // flag and becomes either the source or a list entry.
                                        if (!flashDrivesOnly || dev.IsRemovableMedia)
                                        {
                                            // Example: a capacity of 31,250,000 at 512 bytes per
                                            // sector gives 16,000,000,000. That is below
                                            // 27,000,000,000, so IsFullSystemDevice is false in a
                                            // normal load. In a flash-only load every accepted
                                            // drive is full-system, whatever its size.
                                            dev.IsFullSystemDevice = (dev.DeviceCapacity * dev.DeviceBytesPerSector < (System.UInt64)27000000000 && !flashDrivesOnly ? false : true); // Only enable minimal device aware drivers when drive <27GB
                                            // This override applies only outside flash-only loads,
                                            // so flash-only loads still mark removable drives as
                                            // full-system.
                                            if (dev.IsRemovableMedia && BackupConfig.Instance.ConfigCloningSoftware && !flashDrivesOnly)
                                                dev.IsFullSystemDevice = false; // Cloning software never wants to see this type of device ever

                                            // Add to device list
                                            if (!ignoreSource && ((!string.IsNullOrEmpty(this.mSourceDeviceSig) && dev.DeviceSignature == this.mSourceDeviceSig) || dev.DeviceSource))
                                            {
                                                // Load SOURCE device pointer to pick-up this set for now
                                                mSourceDevicePtr = dev;
                                                // Add device signature to the lookup list
                                                if (!mDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mDeviceSigLookup.Add(dev.DeviceSignature, dev);
                                                // A device becomes the source when its signature
                                                // equals a non-empty mSourceDeviceSig or when its
                                                // source flag is set, and a later match replaces an
                                                // earlier one. The source is recorded in both
                                                // signature lookups but is not added to the returned
                                                // list, so it is neither offered nor counted as
                                                // connected.
                                                if (!mAllDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mAllDeviceSigLookup.Add(dev.DeviceSignature, dev);
                                            }
                                            else
                                            {
                                                // The target is a device whose backup flag is set
                                                // or, in a flash-only load, whose DeviceId equals
                                                // the flash id held by the main window's repository.
                                                // A later match wins. Neither target field is
                                                // cleared when a load starts, so with no match both
                                                // keep their earlier values.
                                                if (dev.DeviceTarget || (flashDrivesOnly && dev.DeviceId == this.mMainWin.devices.mFlashDeviceId))
                                                {
                                                    // Load target device pointer to indicate this set for now
                                                    this.mTargetDeviceSig = dev.DeviceSignature;
                                                    this.mTargetDevicePtr = dev;
                                                }
                                                // Every non-source device that gets this far is
                                                // listed, whether or not it is the target.
                                                devices.Add(dev);
                                                // Add device signature to the lookup list
                                                if (!mDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mDeviceSigLookup.Add(dev.DeviceSignature, dev);

                                                // Only connected full-system drives clear
                                                // NoDevicesConnected and raise mConnectedCount.
                                                // Small drives in a normal load are listed but not
                                                // counted.
                                                if (dev.IsDeviceConnected && dev.IsFullSystemDevice)
                                                {
                                                    mMainWin.mBootTargetPage.NoDevicesConnected = false;
                                                    mConnectedCount++;
                                                }
                                            }
                                        }
                                        else if (Logging.IsDetailedLogging)
                                            mAppLog.LogText("LoadDevices: Device rejected -> flashDrivesOnly=" + flashDrivesOnly + ", dev.IsRemovableMedia=" + dev.IsRemovableMedia + ", dev.DeviceSource=" + dev.DeviceSource + ", dev.VhdDevice=" + dev.IsVhdDevice);
                                    }
                                    else if (Logging.IsDetailedLogging)
                                        mAppLog.LogText("LoadDevices: Device rejected -> allowDisconnected=" + allowDisconnected + ", dev.IsDeviceConnected=" + dev.IsDeviceConnected + ", dev.UnavailableDevice=" + dev.UnavailableDevice + ", BackupConfig.Instance.ConfigSurvivalSoftware=" + BackupConfig.Instance.ConfigSurvivalSoftware);

                                    // Runs for every parsed drive, accepted or rejected, so this
                                    // lookup also knows disconnected devices.
                                    if (!mAllDeviceSigLookup.ContainsKey(dev.DeviceSignature)) mAllDeviceSigLookup.Add(dev.DeviceSignature, dev);       // add all device signatures
                                }
                            }
                        }
                        catch (Exception error) { mAppLog.LogError("LoadDevices: XmlReader section exception error=" + error.Message); }
                    }
                }
            }
            catch (Exception error) { mAppLog.LogError("LoadDevices: Exception error=" + error.Message); }

            // Empty when taking the lock or opening the file throws. Otherwise it holds whatever
            // was added before any parse failure.
            return devices ?? new ObservableCollection<Devices>();
        }
        /// <summary>
        /// Setting the source also copies its DeviceLetters into the static
        /// GetSpecialFolderPath.mSourceDriveLetters. Setting null, or a device without letters,
        /// leaves the previous letters in place.
        /// </summary>
        public Devices mSourceDevicePtr
        {
            get
            {
                return _SourceDevicePtr;
            }

            set
            {
                _SourceDevicePtr = value;
                // Pick-up drive letters from connected source drive and pass it over to the backup library
                if (value != null && value.DeviceLetters != null)
                {
                    GetSpecialFolderPath.mSourceDriveLetters = value.DeviceLetters;
                }
            }
        }
        /// <summary>
        /// Assigned only by LoadDevices when it accepts a target device.
        /// </summary>
        public Devices mTargetDevicePtr { get; set; }
        private Devices _SourceDevicePtr;
        #region Support for application development that have drive letters in job queue

        #region Reestablishes all job drive letters
        /// <summary>
        /// Rewrites stored job targets as drive letters through mDriveLetterLookup, so a
        /// LoadDevices must have filled that table first. The first pass handles each job's unique
        /// targets and the second handles each item's target path. Cloud jobs and cloud targets are
        /// left alone. A lowercase drive letter marks a device that is disconnected or protected.
        /// </summary>
        public void ConvertJobItemsFromStringsToLetters()
        {
            // A null job list leaves nothing to convert.
            if (BackupJobRepository.Inst.mJobs == null)
                return;

            // restore Unique targets in the Job item to drive letters
            foreach (BackupJobs pJob in BackupJobRepository.Inst.mJobs)
            {
                for (int pass = 0; pass < pJob.mUniqueTargets.Count; pass++)
                {
                    // Each target is matched against two forms: sig-# (longer than 12 characters,
                    // '-' at index 8, no leading backslash) or a 0x or \\?\ prefix. Targets of any
                    // other form, and keys that map to ' ' or are not found, stay unchanged.
                    string key = string.Empty;

                    // Do not modify cloud provider entries!
                    if (!pJob.IsCloudBackup && BackupUtil.BackupTargetType(pJob.mUniqueTargets[pass]) != BackupUtil.TargetPathType.CLOUD)
                    {
                        // Original code did not correctly process \\?\ and 0x format so we restrict this processing to sig-# format only
                        if (pJob.mUniqueTargets[pass].Length > 12 && pJob.mUniqueTargets[pass][8] == '-' && pJob.mUniqueTargets[pass][0] != '\\')
                        {
                            // Even if device is not active, preserve the drive letter so we know what it was last
                            key = pJob.mUniqueTargets[pass].Substring(0, Math.Min(38, pJob.mUniqueTargets[pass].Length));
                            // Sig#-Partition format
                            if (DeviceRepository.mDriveLetterLookup.ContainsKey(key) && DeviceRepository.mDriveLetterLookup[key] != ' ')
                            {
                                // The key is the first 38 characters or fewer, and the character
                                // at index 38 is dropped as the separator. Example: a 38-character
                                // key mapped to 'E' and followed by "\Docs" becomes "E:\Docs".
                                if (pJob.mUniqueTargets[pass].Length > 38)
                                    pJob.mUniqueTargets[pass] = DeviceRepository.mDriveLetterLookup[key] + ":\\" + pJob.mUniqueTargets[pass].Substring(39);
                                else
                                    pJob.mUniqueTargets[pass] = DeviceRepository.mDriveLetterLookup[key] + ":\\";
                                // make device lowercase is disconnected and not protected
                                try
                                {
                                	// The device signature is the key up to its last '-'. It is
                                	// looked up in the main window's repository, not in this
                                	// instance.
                                	String devName = key.Substring(0, key.LastIndexOf('-'));
                                	if (mMainWin.devices.mDeviceSigLookup.ContainsKey(devName))
                                	{
	                                    if (!mMainWin.devices.mDeviceSigLookup[devName].IsDeviceConnected ||
	                                        mMainWin.devices.mDeviceSigLookup[devName].IsDeviceProtected)
	                                        pJob.mUniqueTargets[pass] = Char.ToLower(pJob.mUniqueTargets[pass][0]) + pJob.mUniqueTargets[pass].Substring(1);
                                	}
                                }
                                catch (Exception ex) { mAppLog.LogError("ConvertJobItemsFromStringsToLetters: 3rd section exception Error=" + ex.Message); }
                            }
                        }
                        // Change 0x blah:\ to "x:\" and test disconnect/protect?
                        else if (pJob.mUniqueTargets[pass].Substring(0, 2) == "0x" || pJob.mUniqueTargets[pass].Substring(0, 4) == @"\\?\" )
                        {
                            // 0xXXXXXXXXTTT\drive\path or \\?\Volume{S-X-X-X}\drive\path 
                            int nPos = 12;
                            // Targets shorter than 12 characters are not changed. The first 12
                            // characters are tried as the key first; if they are unknown, the key
                            // becomes everything before the first backslash after index 4.
                            // Example: "\\?\Volume{x}\data" gives nPos 13 and the key
                            // "\\?\Volume{x}".
                            if (pJob.mUniqueTargets[pass].Length >= 12)
                            {
                                key = pJob.mUniqueTargets[pass].Substring(0, 12);
                                if (!DeviceRepository.mDriveLetterLookup.ContainsKey(key))
                                {
                                    nPos = pJob.mUniqueTargets[pass].Substring(4).IndexOf('\\') + 4;
                                    key = pJob.mUniqueTargets[pass].Substring(0, nPos);
                                    if (!DeviceRepository.mDriveLetterLookup.ContainsKey(key))
                                        continue;   // try the next target drive since this target is not in the lookup
                                }
                                // Once the key is found, a target longer than nPos keeps the text
                                // after the separator at nPos, so "\\?\Volume{x}\data" mapped to
                                // 'E' becomes "E:\data".
                                if (DeviceRepository.mDriveLetterLookup[key] != ' ')
                                {
                                    if (DeviceRepository.mDriveLetterLookup.ContainsKey(key))
                                        pJob.mUniqueTargets[pass] = pJob.mUniqueTargets[pass].Length > nPos ? DeviceRepository.mDriveLetterLookup[key] + ":\\" + pJob.mUniqueTargets[pass].Substring(nPos + 1) : DeviceRepository.mDriveLetterLookup[key] + ":\\";
                                    // make device lowercase is disconnected and not protected
                                    try
                                    {
                                        String devName = key.Substring(0, key.LastIndexOf('-'));
                                        if (mMainWin.devices.mDeviceSigLookup.ContainsKey(devName))
                                        {
                                            if (!mMainWin.devices.mDeviceSigLookup[devName].IsDeviceConnected ||
                                                mMainWin.devices.mDeviceSigLookup[devName].IsDeviceProtected)
                                                pJob.mUniqueTargets[pass] = Char.ToLower(pJob.mUniqueTargets[pass][0]) + pJob.mUniqueTargets[pass].Substring(1);
                                        }
                                    }
                                    catch (Exception ex) { mAppLog.LogError("ConvertJobItemsFromStringsToLetters: 3rd section exception Error=" + ex.Message); }
                                }

                                key = key.Remove(key.Length - 2, 2); //Removes last 2 caracters to get a sign# ex: 906AA800Z-0
                                // This check uses this instance's own lookup rather than the main
                                // window's, and it runs even when the letter was not replaced.
                                if (mDeviceSigLookup.ContainsKey(key))
                                {
                                     if (!mDeviceSigLookup[key].IsDeviceConnected)
                                         pJob.mUniqueTargets[pass] = Char.ToLower(pJob.mUniqueTargets[pass][0]) + pJob.mUniqueTargets[pass].Substring(1);
                                }
                            }
                        }
                    }
                }
            }

            // The second pass uses the same two forms. Each item has its own try, so a failure on
            // one item is logged and the rest still convert.
            foreach (BackupJobs pJob in BackupJobRepository.Inst.mJobs)
            {
                foreach (BackupJobItem pItem in pJob)
                {
                    try
                    {
                        string key = string.Empty;
                        // Do not modify cloud provider entries!
                        if (pJob.IsCloudBackup || BackupUtil.BackupTargetType(pItem.TargetPath) == BackupUtil.TargetPathType.CLOUD)
                            continue;

                        // Here the key is exactly 38 characters. A shorter path makes Substring
                        // throw, and the item's catch logs it.
                        if (pItem.TargetPath.Length > 12 && pItem.TargetPath[8] == '-')
                        {
                            key = pItem.TargetPath.Substring(0, 38);
                            // An item with no backslash becomes the bare root, for example "E:\".
                            if (DeviceRepository.mDriveLetterLookup.ContainsKey(key) && DeviceRepository.mDriveLetterLookup[key] != ' ')
                            {
                                // Preserve dirve letter for items w/ no path
                                if (pItem.TargetPath.IndexOf("\\") == -1)
                                    pItem.TargetPath = DeviceRepository.mDriveLetterLookup[key] + @":\";
                                else
                                {
                                    // Everything from the first backslash onward is kept, so a key
                                    // followed by "\Docs\a.txt" becomes "E:\Docs\a.txt".
                                    string path = pItem.TargetPath.Remove(0, pItem.TargetPath.IndexOf("\\"));
                                    pItem.TargetPath = DeviceRepository.mDriveLetterLookup[key] + ":" + path;

                                    // make device lowercase is disconnected and not protected
                                    try
                                    {
                                    	String devName = key.Substring(0, key.LastIndexOf('-'));
                                    	if (mMainWin.devices.mDeviceSigLookup.ContainsKey(devName))
                                    	{
	                                        if (!mMainWin.devices.mDeviceSigLookup[devName].IsDeviceConnected ||
	                                            mMainWin.devices.mDeviceSigLookup[devName].IsDeviceProtected)
	                                            pItem.TargetPath = Char.ToLower(pItem.TargetPath[0]) + pItem.TargetPath.Substring(1);
                                    	}
                                    }
                                    catch (Exception ex) { mAppLog.LogError("ConvertJobItemsFromStringsToLetters: 3rd section exception Error=" + ex.Message); }
                                }
                            }
                        }
                        else if (pItem.TargetPath.Substring(0, 2) == "0x" || pItem.TargetPath.Substring(0, 4) == @"\\?\")
                        {
                            // 0xXXXXXXXXTTT\drive\path or \\?\Volume{S-X-X-X}\drive\path 
                            int nPos = 12;
                            // Unlike the first pass, the 12-character Substring is taken without a
                            // length check. A shorter path throws, and the item's catch logs it.
                            key = pItem.TargetPath.Substring(0, 12);
                            if (!DeviceRepository.mDriveLetterLookup.ContainsKey(key))
                            {
                                nPos = pItem.TargetPath.Substring(4).IndexOf('\\') + 4;
                                key = pItem.TargetPath.Substring(0, nPos);
                                if (!DeviceRepository.mDriveLetterLookup.ContainsKey(key))
                                    continue;   // try the next target drive since this target is not in the lookup
                            }
                            if (DeviceRepository.mDriveLetterLookup.ContainsKey(key) && DeviceRepository.mDriveLetterLookup[key] != ' ')
                            {
                                if (pItem.TargetPath.IndexOf("\\") == -1)
                                    pItem.TargetPath = DeviceRepository.mDriveLetterLookup[key] + @":\";
                                else
                                {
                                    // Removes the nPos key characters and keeps the rest,
                                    // separator included, so "\\?\Volume{x}\data" mapped to 'E'
                                    // becomes "E:\data".
                                    string path = pItem.TargetPath.Remove(0, nPos);
                                    pItem.TargetPath = DeviceRepository.mDriveLetterLookup[key] + ":" + path;

                                    // make device lowercase is disconnected and not protected
                                    try
                                    {
                                        String devName = key.Substring(0, key.LastIndexOf('-'));
                                        if (mMainWin.devices.mDeviceSigLookup.ContainsKey(devName))
                                        {
                                            if (!mMainWin.devices.mDeviceSigLookup[devName].IsDeviceConnected ||
                                                mMainWin.devices.mDeviceSigLookup[devName].IsDeviceProtected)
                                                pItem.TargetPath = Char.ToLower(pItem.TargetPath[0]) + pItem.TargetPath.Substring(1);
                                        }
                                    }
                                    catch (Exception ex) { mAppLog.LogError("ConvertJobItemsFromStringsToLetters: 3rd section exception Error=" + ex.Message); }
                                }
                            }
                            key = key.Remove(key.Length - 2, 2); //Removes last 2 caracters to get a sign# ex: 906AA800Z-0
                            if (mDeviceSigLookup.ContainsKey(key))
                            {
                                if (!mDeviceSigLookup[key].IsDeviceConnected)
                                    pItem.TargetPath = Char.ToLower(pItem.TargetPath[0]) + pItem.TargetPath.Substring(1);
                            }
                        }
                    }
                    catch (Exception ex) { mAppLog.LogError("ConvertJobItemsFromStringsToLetters: Exception Error=" + ex.Message); }
                }
            }
        }
        #endregion

        #endregion

        #region Retrieves the backup device Sig from the Device list

        /// <summary>
        /// When mSourceDeviceSig is non-empty, LoadDevices can choose the source by signature even
        /// without the source flag. The constructor clears both signatures.
        /// </summary>
        public string mSourceDeviceSig { get; set; }
        public string mTargetDeviceSig { get; set; }
        /// <summary>
        /// Compared with each DeviceId during a flash-only LoadDevices, always through the main
        /// window's repository.
        /// </summary>
        public string mFlashDeviceId { get; set; }

        /// <summary>
        /// Returns the backup device ID from the device list xml
        /// </summary>
        public string GetSelectionDevice()
        {
            // Reads the file without the "DeviceList" lock and without a try, so load errors reach
            // the caller. Returns the signature of the first device whose backup element is "1",
            // or an empty string when there is none.
            XmlDocument xmlSettings = new XmlDocument();
            xmlSettings.Load(Logging.GetDeviceListPath());
            for (XmlNode xmlSetting = xmlSettings.DocumentElement["device"]; xmlSetting != null; xmlSetting = xmlSetting.NextSibling)
            {
                if (xmlSetting["backup"].InnerText == "1")
                {
                    mAppLog.LogText("GetSelectionDevice: Target device=" + xmlSetting["signature"].InnerText);
                    return xmlSetting["signature"].InnerText;   // mark as target device
                }
            }
            mAppLog.LogText("GetSelectionDevice: Target device not found=");
            return String.Empty;
        }
        #endregion

        #region Switches Target device ID (main form only)

        /// <summary>
        /// Sets backup to "1" on devices with the given signature and to "0" on every other device
        /// that had "1". When no signature matches, no device is left marked. The document is saved
        /// in finally, whether or not the loop finished.
        /// </summary>
        public void SetBackupDevice(string device)
        {
            XmlDocument xmlSettings = null;

            try
            {
                using (new SingleGlobalInstance("DeviceList", 3000))
                {
                    xmlSettings = new XmlDocument();
                    xmlSettings.Load(Logging.GetDeviceListPath());
                    for (XmlNode xmlSetting = xmlSettings.DocumentElement["device"]; xmlSetting != null; xmlSetting = xmlSetting.NextSibling)
                    {
                        if (xmlSetting["signature"].InnerText == device)
                        {
                            xmlSetting["backup"].InnerText = "1";
                        }
                        else if (xmlSetting["backup"].InnerText == ("1"))
                        {
                            xmlSetting["backup"].InnerText = "0";
                        }
                    }
                }
            }
            catch (Exception ex) { mAppLog.LogError("SetVhdAsSource: Exception Error=" + ex.Message); }
            finally { xmlSettings.Save(Logging.GetDeviceListPath()); }
        }

        #endregion

        #region Marks Target device AND source device ID (main form only)

        /// <summary>
        /// Updates every device's target and source flags in one pass and saves once. An empty
        /// trgSignature or srcSignature leaves that flag alone on all devices. A null trgAutoLaunch
        /// or trgDriverInstalled keeps the stored value. Example: FlushSelectionDevice("", "S2")
        /// marks S2 as target, clears the target flag on the rest and leaves every source flag as
        /// it was. There is no try, so errors reach the caller and nothing is saved.
        /// </summary>
        public void FlushSelectionDevice(string srcSignature, string trgSignature = "", bool? trgAutoLaunch = null, bool? trgDriverInstalled = null)
        {
            XmlDocument xmlSettings = new XmlDocument();
            xmlSettings.Load(Logging.GetDeviceListPath());
            for (XmlNode xmlSetting = xmlSettings.DocumentElement["device"]; xmlSetting != null; xmlSetting = xmlSetting.NextSibling)
            {
                if (trgSignature != String.Empty)
                {
                    if (xmlSetting["signature"].InnerText.Equals(trgSignature))
                    {
                        xmlSetting["backup"].InnerText = "1";   // mark as target device
                        mAppLog.LogText("FlushSelectionDevice: target device=" + xmlSetting["model"].InnerText);
                        if (trgAutoLaunch != null)
                            xmlSetting["autolaunch"].InnerText = ((bool)(trgAutoLaunch) ? "1" : "0");
                        if (trgDriverInstalled != null)
                            xmlSetting["driverinstall"].InnerText = ((bool)(trgDriverInstalled) ? "1" : "0");
                    }
                    else
                        xmlSetting["backup"].InnerText = "0";
                }

                if (srcSignature != String.Empty)
                {
                    if (xmlSetting["signature"].InnerText.Equals(srcSignature))
                    {
                        xmlSetting["source"].InnerText = "1";    // mark as source device
                        mAppLog.LogText("FlushSelectionDevice: source device=" + xmlSetting["model"].InnerText);
                    }
                    else
                        xmlSetting["source"].InnerText = "0";
                }
            }
            xmlSettings.Save(Logging.GetDeviceListPath());
            mAppLog.LogText("FlushSelectionDevice: Target device marked");
        }

        #endregion

        #region Changes Auto-launch property for specified device ID (main form only)

        /// <summary>
        /// Walks the device elements until the signature matches, then writes autolaunch as "1" or
        /// "0". Only the first match is changed. With no match the walk runs past the last element;
        /// the resulting exception is caught and logged, and the file is not saved.
        /// </summary>
        public void FlushAutoLaunchChange(string signature, bool autoLaunch)
        {
            XmlDocument xmlSettings = null;
            XmlNode xmlSetting = null;
            try
            {
                xmlSettings = new XmlDocument();
                xmlSettings.Load(Logging.GetDeviceListPath());
                xmlSetting = xmlSettings.DocumentElement["device"];
                while (xmlSetting["signature"].InnerText != signature)
                {
                    xmlSetting = xmlSetting.NextSibling;      // match signature
                }
                xmlSetting["autolaunch"].InnerText = autoLaunch ? "1" : "0";
                xmlSettings.Save(Logging.GetDeviceListPath());
            }
            catch (Exception ex) { mAppLog.LogError("FlushAutoLaunchChange: Exception error: " + ex.Message); }
        }
        #endregion

        #region Changes the disable-device property for a specified device ID (main form only)

        /// <summary>
        /// Uses the same walk as FlushAutoLaunchChange but writes disabledevice. The same behaviour
        /// applies when no device matches.
        /// </summary>
        public void FlushDisableDeviceChange(string signature, bool disableDevice)
        {
            XmlDocument xmlSettings = null;
            XmlNode xmlSetting = null;
            try
            {
                xmlSettings = new XmlDocument();
                xmlSettings.Load(Logging.GetDeviceListPath());
                xmlSetting = xmlSettings.DocumentElement["device"];
                while (xmlSetting["signature"].InnerText != signature)
                {
                    xmlSetting = xmlSetting.NextSibling;      // match signature
                }
                xmlSetting["disabledevice"].InnerText = disableDevice ? "1" : "0";
                xmlSettings.Save(Logging.GetDeviceListPath());
            }
            catch (Exception ex) { mAppLog.LogError("FlushDisableDeviceChange: Exception error: " + ex.Message); }
        }
        #endregion

        #region Changes device setting to vhd host capacity (main form only)

        /// <summary>
        /// Stores the capacity as "0x" followed by 16 uppercase hex digits; for example,
        /// 500,000,000,000 becomes "0x000000746A528800". Only the first matching device is changed.
        /// The document is saved in finally even when no device matched.
        /// </summary>
        public void SetVhdHostCapacity(string signature, System.UInt64 hostCapacity)
        {
            XmlDocument xmlSettings = null;

            try
            {
                using (new SingleGlobalInstance("DeviceList", 3000))
                {
                    xmlSettings = new XmlDocument();
                    xmlSettings.Load(Logging.GetDeviceListPath());
                    for (XmlNode xmlSetting = xmlSettings.DocumentElement["device"]; xmlSetting != null; xmlSetting = xmlSetting.NextSibling)
                    {
                        if (xmlSetting["signature"].InnerText == signature)
                        {
                            xmlSetting["vhdhostcap"].InnerText = "0x" + hostCapacity.ToString("X16");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { mAppLog.LogError("SetVhdAsSource: Exception Error=" + ex.Message); }
            finally { xmlSettings.Save(Logging.GetDeviceListPath()); }
        }

        #endregion

        #region Changes the disable-device property for a specified device ID (main form only)

        /// <summary>
        /// Matches on deviceid rather than signature, and writes the same disabledevice element
        /// that FlushDisableDeviceChange writes. Here the save sits in finally, so when no device
        /// matches, the exception is logged and the document is written back unchanged.
        /// </summary>
        public void FlushDeviceProtectionChange(string devId, bool protect)
        {
            XmlDocument xmlSettings = null;
            XmlNode xmlSetting = null;
            try
            {
                xmlSettings = new XmlDocument();
                xmlSettings.Load(Logging.GetDeviceListPath());
                xmlSetting = xmlSettings.DocumentElement["device"];
                while (xmlSetting["deviceid"].InnerText != devId)
                {
                    xmlSetting = xmlSetting.NextSibling;      // match device-id
                }
                xmlSetting["disabledevice"].InnerText = protect ? "1" : "0";
            }
            catch (Exception ex) { mAppLog.LogError("FlushDeviceProtectionChange: Exception error: " + ex.Message); }
            finally { xmlSettings.Save(Logging.GetDeviceListPath()); }
        }
        #endregion

        /// <summary>
        /// Looks up an application resource by a relative or absolute URI and returns its stream.
        /// When no info or no stream comes back, it throws ApplicationException naming the
        /// resource.
        /// </summary>
        private static System.IO.Stream GetResourceStream(string resourceFile)
        {
            System.Windows.Resources.StreamResourceInfo streamInfo = System.Windows.Application.GetResourceStream(new Uri(resourceFile, UriKind.RelativeOrAbsolute));

            if (streamInfo == null || streamInfo.Stream == null)
            {
                throw new System.ApplicationException("Missing resource file: " + resourceFile);
            }
            else
            {
                return streamInfo.Stream;
            }
        }
    }
}
// end of file - Device Repository.cs
