using System;
using System.Collections.Generic;

namespace BackupUtilities
{
    /// <summary>
    /// The devices of the list as the options panel reads them.
    /// </summary>
    public partial class DeviceList
    {
        // Some listed device has the flash-boot driver installed
        public bool HasDriverInstalled
        {
            get { return GetDeviceListDevices().Exists(device => device.IsDriverInstalled); }
        }

        public List<BackupDevice> GetDeviceListDevices()
        {
            List<BackupDevice> devices = new List<BackupDevice>();
            foreach (BackupDevice device in mDevices)
            {
                devices.Add(device);
            }
            return devices;
        }
    }
}
