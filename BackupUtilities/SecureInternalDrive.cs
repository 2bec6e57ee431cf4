using System;

namespace BackupUtilities
{
    /// <summary>
    /// Access to the internal drive of a secure boot installation, switched through the device
    /// library's host device access (state 0 enables, 1 disables, 2 asks; 1 answers disabled).
    /// The setting SecureInternalEnable records the state the drive is left in.
    /// </summary>
    public class SecureInternalDrive
    {
        private static Logging mLog = new Logging(Logging.LogFile.Hdd);

        public void EnableDriveAccess(bool disable, string deviceId)
        {
            try
            {
                string alternateId = string.Empty;
                foreach (DeviceList.BackupDevice device in new DeviceList(false, mLog).GetDeviceListDevices())
                {
                    if (device.accessString == deviceId)
                    {
                        alternateId = device.alternateString;
                    }
                }
                NativeMethods.DISABLE_HOST_DEVICE_ACCESS(disable ? 1u : 0u, deviceId, alternateId);
                BackupConfig.Instance.SecureInternalEnable = NativeMethods.DISABLE_HOST_DEVICE_ACCESS(2, deviceId, alternateId) != 1;
                mLog.LogText("EnableDriveAccess: device=" + deviceId + " disable=" + disable.ToString() + " enabled=" + BackupConfig.Instance.SecureInternalEnable.ToString());
            }
            catch (Exception ex)
            {
                mLog.LogError("EnableDriveAccess: Exception error=" + ex.Message);
            }
        }
    }
}
