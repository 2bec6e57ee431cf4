// Stands in for the product's native device library (partitioning, VHD, driver, boot and
// device-hiding exports that the server calls). No device can be reached here: every export
// answers with the failure its callers check for. DISABLE_HOST_DEVICE_ACCESS (state 0 show, 1 hide,
// 2 ask) answers the drive's state after the call, 0 visible or 1 hidden, as the server's
// UpdateDisabledDevice reads the ask and its retry alike. No drive is ever hidden here, so it
// answers 0: a hide is reported failed, a show done.
using System;
using System.Text;

namespace Stubs
{
    public static partial class DeviceLibrary
    {
        const uint Failed = 0xFFFFFFFF;

        public static uint GET_DISK_NUMBER(string accessString) { return UInt32.MaxValue; }
        public static uint ROLLBACK_DEVICE_DRIVER(string deviceId, uint settings) { return Failed; }
        public static uint IS_DATA_VAULT(string source, string target) { return 0; }
        public static uint DISABLE_HOST_DEVICE_ACCESS(uint state, string accessString, string alternateString) { return 0; }
        public static uint DISABLE_DRIVE_ACCESS(uint state, string deviceId, string driveLetters) { return Failed; }
        public static uint UPDATE_ZENLEREN_BOOT_VALUES(IntPtr device, int settings) { return Failed; }
        public static uint UPDATE_USB_STARTUP_VALUES() { return Failed; }
        public static IntPtr INSTALL_DEVICE_DRIVER(string deviceId, string infPath, uint settings) { return new IntPtr(-1); }
        public static uint UNINSTALL_DEVICE_DRIVER(string infName, uint settings) { return Failed; }
        public static uint SET_DEVICE_WRITECACHE_SETTING(IntPtr device, uint setting, uint settings) { return Failed; }
        public static uint BACKUP_REGISTRY(IntPtr sourceDev, IntPtr backupDev, bool ntRecovery, bool cryptEnabled, string menuId, uint settings, char vhdDrive) { return Failed; }
        public static uint GET_DEFAULT_PARTITION_STRUCTURE(IntPtr sourceDev, IntPtr backupDev, StringBuilder signature, string exclusions, bool isDataVault, uint settings) { return Failed; }
        public static uint PARTITION_AND_FORMAT_DEVICE(IntPtr sourceDev, IntPtr backupDev, string jobId, StringBuilder signature, uint settings, bool wipeDrive, ulong minVolSize, Delegate progress) { return Failed; }
        public static uint MAKE_FLASH_DRIVE_BOOTABLE(IntPtr sourceDev, IntPtr backupDev, int isUefi, int isVhd, string label, uint settings) { return Failed; }
        public static uint SET_BACKUPDRIVE_FLASHBOOT_REG(IntPtr sourceDev, IntPtr backupDev, uint settings) { return Failed; }
        public static uint CREATE_VHD(string vhdPath, ulong size, bool isGpt, uint settings) { return Failed; }
        public static uint ATTACH_VHD(string vhdPath, uint settings) { return Failed; }
        public static uint DETACH_VHD(string vhdPath, uint settings) { return Failed; }
    }
}
