using System;
using System.Xml;

namespace BackupUtilities
{
    /// <summary>
    /// What the launcher (007) asks of the device list: the device picked as backup target, the
    /// number of connected devices and the kind of a device (for its icon).
    /// </summary>
    public partial class DeviceList
    {
        public const uint RemovableDevice = 0x02;
        public const uint SdDevice = (uint)DeviceInterfaces.SD;

        public partial class BackupDevice
        {
            public bool IsRemovableMedia { get { return (deviceType & RemovableDevice) != 0; } }
            public bool IsSdDevice { get { return (deviceType & SdDevice) != 0; } }
        }

        public uint ConnectedCount
        {
            get
            {
                uint count = 0;
                foreach (BackupDevice device in mDevices)
                {
                    if (device.IsDeviceConnected)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Gives the role element ("backup", "source") to the device whose key element has the
        /// value, e.g. ("signature", sig, "backup"), and takes it from every other device.
        /// </summary>
        public void SetSelectedDevice(string key, string value, string role)
        {
            using (new SingleGlobalInstance("DeviceList", 3000))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Logging.GetDeviceListPath());
                for (XmlNode node = doc.DocumentElement["device"]; node != null; node = node.NextSibling)
                {
                    node[role].InnerText = (node[key].InnerText == value) ? "1" : "0";
                }
                doc.Save(Logging.GetDeviceListPath());
            }
            Load();
        }
    }
}
