using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Xml;

namespace BackupUtilities
{
    /// <summary>
    /// The disks of this machine as the device list file holds them (Logging.GetDeviceListPath):
    /// one "device" element per disk, numbers as hex strings (capacity and usedspace in sectors, as
    /// BackupSettings and RestoreData read them), flags as "0"/"1". Building the list
    /// reads the disks from Windows (WMI) and keeps the user's choices (source, backup target,
    /// protection, auto launch, driver, stored password) of the devices already listed.
    /// </summary>
    public partial class DeviceList
    {
        public const uint UsbDevice = 0x01;
        public const uint VhdDevice = 0x10;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public partial class BackupDevice
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string accessString = string.Empty;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string alternateString = string.Empty;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string deviceSignature = string.Empty;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string driveLetters = string.Empty;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string deviceModel = string.Empty;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)] public string bitlockerString = string.Empty;
            // The size in bytes as the launcher shows it, e.g. "500,103,450,112".
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string capacity = string.Empty;
            public uint bytesPerSector;
            public uint deviceType;
            public uint disableDevice;
            public ulong vhdHostCapacity;
            // The sectors in use on the disk's volumes
            public ulong usedSpace;
            [MarshalAs(UnmanagedType.U1)] public bool IsDeviceConnected;
            [MarshalAs(UnmanagedType.U1)] public bool isSource;
            [MarshalAs(UnmanagedType.U1)] public bool isBackup;
            [MarshalAs(UnmanagedType.U1)] public bool IsDriverInstalled;
            [MarshalAs(UnmanagedType.U1)] public bool autoLaunch;

            public bool IsUsbDevice { get { return (deviceType & UsbDevice) != 0; } }
            public bool IsVhdDevice { get { return (deviceType & VhdDevice) != 0; } }
        }

        /// <summary>
        /// Devices by signature; null for a signature not listed.
        /// </summary>
        public class DeviceLookup : Dictionary<string, BackupDevice>
        {
            public new BackupDevice this[string signature]
            {
                get { BackupDevice device; return signature != null && TryGetValue(signature, out device) ? device : null; }
                set { base[signature] = value; }
            }
        }

        private readonly ArrayList mDevices = new ArrayList();
        public DeviceLookup mDeviceIdLookup = new DeviceLookup();
        public Dictionary<string, char> mDriveLetterLookup = new Dictionary<string, char>();
        public BackupDevice mBackupDevice;
        public BackupDevice mSourceDevice;
        public BackupDevice mVhdDevice;
        public BackupDevice mVhdHost;
        public string mDstSignature = string.Empty;
        public string mSrcSignature = string.Empty;
        public string mVhdSignature = string.Empty;
        public string mDeviceJustAdded = string.Empty;
        public string mDeviceJustRemoved = string.Empty;
        private readonly Logging mLog;

        public DeviceList(bool buildList, Logging log) : this(buildList, false, string.Empty, false, log)
        {
        }

        public DeviceList(bool buildList, bool trackChanges, Logging log) : this(buildList, trackChanges, string.Empty, false, log)
        {
        }

        /// <summary>
        /// vhdPath names a VHD whose disk is the target (its host holds it); restore makes it the source.
        /// </summary>
        public DeviceList(bool buildList, bool trackChanges, string vhdPath, bool restore, Logging log)
        {
            mLog = log ?? new Logging(Logging.LogFile.Server);
            BuildDeviceList(buildList, trackChanges, mLog);
            if (!string.IsNullOrEmpty(vhdPath) && vhdPath.Length > 1)
            {
                mVhdHost = BackupDeviceFromDriveLetter(vhdPath[0]);
            }
        }

        public BackupDevice this[string signature]
        {
            get { return mDeviceIdLookup[signature]; }
        }

        public bool IsBackupDeviceGpt
        {
            get { return mBackupDevice != null && mBackupDevice.deviceSignature.Length > 10 && mBackupDevice.deviceSignature[8] == '-'; }
        }

        /// <summary>
        /// Reads the device list file; with build, first lists the disks again and rewrites it.
        /// </summary>
        public void BuildDeviceList(bool build, bool trackChanges, Logging log)
        {
            using (new SingleGlobalInstance("DeviceList", 3000))
            {
                Load();
                if (build)
                {
                    ArrayList found = new ArrayList();
                    try
                    {
                        ReadDisks(found);
                    }
                    catch (Exception ex)
                    {
                        log.LogError("BuildDeviceList: Disk enumeration exception error=" + ex.Message);
                    }
                    Merge(found, trackChanges);
                    Save();
                    Load();
                }
            }
        }

        private void ReadDisks(ArrayList found)
        {
            using (ManagementObjectSearcher disks = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            {
                foreach (ManagementObject disk in disks.Get())
                {
                    BackupDevice device = new BackupDevice();
                    device.accessString = Convert.ToString(disk["DeviceID"]);
                    device.alternateString = Convert.ToString(disk["PNPDeviceID"]);
                    device.deviceModel = Convert.ToString(disk["Model"]);
                    device.capacity = Convert.ToUInt64(disk["Size"] ?? 0UL).ToString("N0");
                    device.bytesPerSector = Convert.ToUInt32(disk["BytesPerSector"] ?? 512U);
                    device.deviceType = Convert.ToString(disk["InterfaceType"]) == "USB" ? UsbDevice : 0;
                    device.deviceType |= Convert.ToString(disk["Model"]).IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) != -1 ? VhdDevice : 0;
                    device.deviceType |= Convert.ToString(disk["MediaType"]).StartsWith("Removable") ? RemovableDevice : 0;
                    device.deviceType |= device.alternateString.StartsWith("SD\\") ? SdDevice : 0;
                    device.deviceSignature = "0x" + Convert.ToUInt32(disk["Signature"] ?? 0U).ToString("X8");
                    device.IsDeviceConnected = true;
                    ulong used = 0;
                    foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                    {
                        if (Convert.ToString(partition["Type"]).StartsWith("GPT"))
                        {
                            device.deviceSignature = DiskGuid(device.accessString) ?? device.deviceSignature;
                        }
                        // One character per partition, at its index (the n of "sig-n"), ' ' for a partition without a letter
                        int index = Convert.ToInt32(partition["Index"]);
                        device.driveLetters = device.driveLetters.PadRight(index + 1);
                        foreach (ManagementObject volume in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            device.driveLetters = device.driveLetters.Remove(index, 1).Insert(index, Convert.ToString(volume["DeviceID"]).Substring(0, 1));
                            used += Convert.ToUInt64(volume["Size"] ?? 0UL) - Convert.ToUInt64(volume["FreeSpace"] ?? 0UL);
                        }
                    }
                    device.usedSpace = used / device.bytesPerSector;
                    found.Add(device);
                }
            }
        }

        private static string DiskGuid(string accessString)
        {
            using (ManagementObjectSearcher disks = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT Guid, Number FROM MSFT_Disk"))
            {
                foreach (ManagementObject disk in disks.Get())
                {
                    if (accessString.EndsWith("PHYSICALDRIVE" + disk["Number"]) && disk["Guid"] != null)
                    {
                        return Convert.ToString(disk["Guid"]).Trim('{', '}').ToLower();
                    }
                }
            }
            return null;
        }

        // Devices seen before keep the user's flags; devices gone stay listed as disconnected.
        private void Merge(ArrayList found, bool trackChanges)
        {
            foreach (BackupDevice device in found)
            {
                BackupDevice known = this[device.deviceSignature];
                if (known == null)
                {
                    mDevices.Add(device);
                    if (trackChanges)
                    {
                        mDeviceJustAdded = device.deviceModel;
                    }
                    continue;
                }
                device.isSource = known.isSource;
                device.isBackup = known.isBackup;
                device.disableDevice = known.disableDevice;
                device.bitlockerString = known.bitlockerString;
                device.vhdHostCapacity = known.vhdHostCapacity;
                device.IsDriverInstalled = known.IsDriverInstalled;
                device.autoLaunch = known.autoLaunch;
                mDevices[mDevices.IndexOf(known)] = device;
            }
            foreach (BackupDevice device in mDevices)
            {
                if (!found.Contains(device) && device.IsDeviceConnected)
                {
                    device.IsDeviceConnected = false;
                    if (trackChanges)
                    {
                        mDeviceJustRemoved = device.deviceModel;
                    }
                }
            }
        }

        private void Load()
        {
            mDevices.Clear();
            mDeviceIdLookup.Clear();
            mDriveLetterLookup.Clear();
            mBackupDevice = mSourceDevice = mVhdDevice = null;
            if (!File.Exists(Logging.GetDeviceListPath()))
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Logging.GetDeviceListPath());
                for (XmlNode node = doc.DocumentElement["device"]; node != null; node = node.NextSibling)
                {
                    BackupDevice device = new BackupDevice
                    {
                        accessString = node["deviceid"].InnerText,
                        alternateString = node["alternateid"].InnerText,
                        deviceSignature = node["signature"].InnerText,
                        deviceModel = node["model"].InnerText,
                        driveLetters = node["driveletters"].InnerText,
                        capacity = (Convert.ToUInt64(node["capacity"].InnerText, 16) * Convert.ToUInt32(node["bytespersector"].InnerText, 16)).ToString("N0"),
                        bytesPerSector = Convert.ToUInt32(node["bytespersector"].InnerText, 16),
                        bitlockerString = node["schedulestring"].InnerText,
                        deviceType = Convert.ToUInt32(node["type"].InnerText, 16),
                        IsDeviceConnected = (Convert.ToUInt32(node["connected"].InnerText, 16) & 1) == 1,
                        disableDevice = node["disabledevice"].InnerText == "1" ? 1u : 0u,
                        isSource = node["source"].InnerText == "1",
                        isBackup = node["backup"].InnerText == "1",
                        IsDriverInstalled = node["driverinstall"]?.InnerText == "1",
                        autoLaunch = node["autolaunch"]?.InnerText == "1",
                        usedSpace = Convert.ToUInt64(node["usedspace"]?.InnerText, 16),
                        vhdHostCapacity = Convert.ToUInt64(node["vhdhostcap"].InnerText, 16)
                    };
                    Add(device);
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("DeviceList: Read device list exception error=" + ex.Message);
            }
        }

        private void Add(BackupDevice device)
        {
            mDevices.Add(device);
            mDeviceIdLookup[device.deviceSignature] = device;
            for (int i = 0; i < device.driveLetters.Length; i++)
            {
                mDriveLetterLookup[device.deviceSignature + "-" + i] = device.driveLetters[i];
            }
            if (device.isBackup)
            {
                mBackupDevice = device;
                mDstSignature = device.deviceSignature;
            }
            if (device.isSource)
            {
                mSourceDevice = device;
                mSrcSignature = device.deviceSignature;
            }
            if (device.IsVhdDevice)
            {
                mVhdDevice = device;
                mVhdSignature = device.deviceSignature;
            }
        }

        private void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("devicelist");
            doc.AppendChild(root);
            root.AppendChild(doc.CreateElement("devicecount")).InnerText = mDevices.Count.ToString();
            foreach (BackupDevice device in mDevices)
            {
                XmlElement node = doc.CreateElement("device");
                ulong capacity = ulong.Parse(device.capacity, NumberStyles.Number);
                string[,] values =
                {
                    { "deviceid", device.accessString }, { "alternateid", device.alternateString }, { "signature", device.deviceSignature },
                    { "model", device.deviceModel }, { "driveletters", device.driveLetters }, { "capacity", (capacity / device.bytesPerSector).ToString("X") },
                    { "capacitystr", capacity.ToFileSize() }, { "bytespersector", device.bytesPerSector.ToString("X") }, { "schedulestring", device.bitlockerString },
                    { "writecache", "0" }, { "usedspace", device.usedSpace.ToString("X") }, { "interface", device.IsUsbDevice ? "USB" : "ATA" }, { "type", device.deviceType.ToString("X") },
                    { "connected", device.IsDeviceConnected ? "1" : "0" }, { "disabledevice", device.disableDevice.ToString() }, { "autolaunch", device.autoLaunch ? "1" : "0" },
                    { "driverinstall", device.IsDriverInstalled ? "1" : "0" }, { "source", device.isSource ? "1" : "0" }, { "backup", device.isBackup ? "1" : "0" }, { "vhdhostcap", device.vhdHostCapacity.ToString("X") }
                };
                for (int i = 0; i < values.GetLength(0); i++)
                {
                    node.AppendChild(doc.CreateElement(values[i, 0])).InnerText = values[i, 1];
                }
                root.AppendChild(node);
            }
            doc.Save(Logging.GetDeviceListPath());
        }

        /// <summary>
        /// Sets one element of a device in the device list file.
        /// </summary>
        public void UpdateDevice(string signature, string element, string value)
        {
            using (new SingleGlobalInstance("DeviceList", 3000))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Logging.GetDeviceListPath());
                for (XmlNode node = doc.DocumentElement["device"]; node != null; node = node.NextSibling)
                {
                    if (node["signature"].InnerText == signature)
                    {
                        node[element].InnerText = value;
                    }
                }
                doc.Save(Logging.GetDeviceListPath());
            }
            Load();
        }

        public void SetProtectedDevice(string device, bool isProtected)
        {
            foreach (BackupDevice item in mDevices)
            {
                if (item.accessString == device || item.alternateString == device)
                {
                    UpdateDevice(item.deviceSignature, "disabledevice", isProtected ? "1" : "0");
                    return;
                }
            }
        }

        /// <summary>
        /// The backup target is dropped when no job uses it any more.
        /// </summary>
        public void RemoveSelectedDevice()
        {
            if (mBackupDevice != null)
            {
                UpdateDevice(mBackupDevice.deviceSignature, "backup", "0");
            }
        }

        /// <summary>
        /// A VHD about to be created counts as a connected target of that size (512-byte sectors,
        /// as BackupSettings sends it).
        /// </summary>
        public void AddVhdDevice(ulong sectors)
        {
            mVhdDevice = new BackupDevice { deviceSignature = mVhdSignature, deviceModel = "VHD", capacity = (sectors * 512).ToString("N0"), bytesPerSector = 512, deviceType = VhdDevice, IsDeviceConnected = true };
            mBackupDevice = mVhdDevice;
        }

        public BackupDevice BackupDeviceFromDriveLetter(char letter)
        {
            foreach (BackupDevice device in mDevices)
            {
                if (device.driveLetters.IndexOf(char.ToUpper(letter)) != -1)
                {
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// Job items name their drives by device signature and partition ("sig-n\path"); this turns them into
        /// the drive letters the device list holds now.
        /// </summary>
        public void ConvertBackupJobItemsFromStringsToLetters()
        {
            foreach (BackupConfig.JobData job in BackupConfig.Instance.GetBackupJobs())
            {
                for (int i = 0; i < job.numItems; i++)
                {
                    job.ItemArray[i].mSourcePath = ToLetters(job.ItemArray[i].mSourcePath);
                    job.ItemArray[i].mDestPath = ToLetters(job.ItemArray[i].mDestPath);
                }
            }
        }

        // "sig-n\path", partition n of the device with that signature (GPT "1a2b...-n" or MBR
        // "0x1A2B3C4D-n"), becomes "X:\path"
        private string ToLetters(string path)
        {
            if (path == null || path.Length < 12 || (path[8] != '-' && !path.StartsWith("0x")) || path[0] == '\\')
            {
                return path;
            }
            int end = path.IndexOf('\\');
            char letter;
            if (!mDriveLetterLookup.TryGetValue(end == -1 ? path : path.Substring(0, end), out letter) || letter == ' ')
            {
                return path;
            }
            return letter + ":\\" + (end == -1 ? string.Empty : path.Substring(end + 1));
        }

        /// <summary>
        /// A device instance id as the setup API takes it ("USBSTOR\DISK&amp;...\7&amp;..."), from the
        /// interface path form ("\\?\usbstor#disk&amp;...#7&amp;...#{guid}").
        /// </summary>
        public static string ConvertDeviceInstanceId(string deviceId)
        {
            string id = deviceId.StartsWith(@"\\?\") ? deviceId.Substring(4) : deviceId;
            if (id.IndexOf("#{") != -1)
            {
                id = id.Substring(0, id.IndexOf("#{"));
            }
            return id.Replace('#', '\\').ToUpper();
        }
    }
}
