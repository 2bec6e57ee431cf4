/*
 * Win32 calls the server uses to keep the machine awake, change a service's start type, load and
 * unload registry hives and set the placeholder mode, plus thin static wrappers over the device
 * library's exports. Each wrapper passes its arguments unchanged to the DeviceLibrary method of
 * the same name and returns its result, so callers reach that library only through NativeMethods.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Stubs;

namespace BackupUtilities
{
    /// <summary>
    /// Win32 declarations and the product's device-level exports that the server calls.
    /// The device-level exports hand on to the device library (DeviceLibrary).
    /// </summary>
    public static partial class NativeMethods
    {
        /// <summary>
        /// The progress callback type passed on by PARTITION_AND_FORMAT_DEVICE. It receives a
        /// PipeServer.ProgressStruct and returns an int.
        /// </summary>
        public delegate int PartitionDevicePrgDelegate(PipeServer.ProgressStruct ps);

        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_CANCELLED = 1223;
        /// <summary>
        /// ERROR_FAILED has all 32 bits set, the uint form of -1, so it differs from ERROR_SUCCESS
        /// (0) and ERROR_CANCELLED (1223).
        /// </summary>
        public const uint ERROR_FAILED = 0xFFFFFFFF;

        /// <summary>
        /// Passing SERVICE_NO_CHANGE for a ChangeServiceConfig type, start or error-control
        /// argument leaves that setting as it is. SERVICE_DEMAND_START makes the service start only
        /// when asked.
        /// </summary>
        public const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        public const uint SERVICE_DEMAND_START = 0x00000003;
        /// <summary>
        /// The predefined HKLM handle value. RegLoadKey and RegUnLoadKey take an IntPtr, so callers
        /// convert it first.
        /// </summary>
        public const uint HKEY_LOCAL_MACHINE = 0x80000002;

        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            /// <summary>
            /// Without ES_CONTINUOUS, the other flags reset the idle timers once. With it, they
            /// stay in force for the thread until a later call with ES_CONTINUOUS clears them.
            /// </summary>
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        /// <summary>
        /// Returns the thread's previous execution state, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// Null strings keep the current binary path, group, dependencies, account, password and
        /// display name. Returns false on failure, with the error code in
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig(SafeHandle hService, uint nServiceType, uint nStartType, uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        /// <summary>
        /// Mounts a hive file under a subkey of hKey and returns a Win32 error code, 0 on success.
        /// The hive stays loaded until RegUnLoadKey removes it.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegLoadKey(IntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegUnLoadKey(IntPtr hKey, string lpSubKey);

        /// <summary>
        /// Sets the process's placeholder compatibility mode for cloud files and returns the
        /// previous mode.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        public static extern sbyte RtlSetProcessPlaceholderCompatibilityMode(int mode);

        // Device-level exports of the product's device library
        public static uint GET_DISK_NUMBER(string accessString) { return DeviceLibrary.GET_DISK_NUMBER(accessString); }
        public static uint ROLLBACK_DEVICE_DRIVER(string deviceId, uint settings) { return DeviceLibrary.ROLLBACK_DEVICE_DRIVER(deviceId, settings); }
        public static uint IS_DATA_VAULT(string source, string target) { return DeviceLibrary.IS_DATA_VAULT(source, target); }
        public static uint DISABLE_HOST_DEVICE_ACCESS(uint state, string accessString, string alternateString) { return DeviceLibrary.DISABLE_HOST_DEVICE_ACCESS(state, accessString, alternateString); }
        public static uint DISABLE_DRIVE_ACCESS(uint state, string deviceId, string driveLetters) { return DeviceLibrary.DISABLE_DRIVE_ACCESS(state, deviceId, driveLetters); }
        public static uint UPDATE_ZENLEREN_BOOT_VALUES(IntPtr device, int settings) { return DeviceLibrary.UPDATE_ZENLEREN_BOOT_VALUES(device, settings); }
        public static uint UPDATE_USB_STARTUP_VALUES() { return DeviceLibrary.UPDATE_USB_STARTUP_VALUES(); }
        /// <summary>
        /// Unlike the other wrappers, this one returns an IntPtr rather than a uint.
        /// </summary>
        public static IntPtr INSTALL_DEVICE_DRIVER(string deviceId, string infPath, uint settings) { return DeviceLibrary.INSTALL_DEVICE_DRIVER(deviceId, infPath, settings); }
        public static uint UNINSTALL_DEVICE_DRIVER(string infName, uint settings) { return DeviceLibrary.UNINSTALL_DEVICE_DRIVER(infName, settings); }
        public static uint SET_DEVICE_WRITECACHE_SETTING(IntPtr device, uint setting, uint settings) { return DeviceLibrary.SET_DEVICE_WRITECACHE_SETTING(device, setting, settings); }
        public static uint BACKUP_REGISTRY(IntPtr sourceDev, IntPtr backupDev, bool ntRecovery, bool cryptEnabled, string menuId, uint settings, char vhdDrive) { return DeviceLibrary.BACKUP_REGISTRY(sourceDev, backupDev, ntRecovery, cryptEnabled, menuId, settings, vhdDrive); }
        public static uint GET_DEFAULT_PARTITION_STRUCTURE(IntPtr sourceDev, IntPtr backupDev, StringBuilder signature, string exclusions, bool isDataVault, uint settings) { return DeviceLibrary.GET_DEFAULT_PARTITION_STRUCTURE(sourceDev, backupDev, signature, exclusions, isDataVault, settings); }
        /// <summary>
        /// The progress delegate is passed through as it is. Because signature is a StringBuilder,
        /// the callee can write a string back into it.
        /// </summary>
        public static uint PARTITION_AND_FORMAT_DEVICE(IntPtr sourceDev, IntPtr backupDev, string jobId, StringBuilder signature, uint settings, bool wipeDrive, ulong minVolSize, PartitionDevicePrgDelegate progress) { return DeviceLibrary.PARTITION_AND_FORMAT_DEVICE(sourceDev, backupDev, jobId, signature, settings, wipeDrive, minVolSize, progress); }
        public static uint MAKE_FLASH_DRIVE_BOOTABLE(IntPtr sourceDev, IntPtr backupDev, int isUefi, int isVhd, string label, uint settings) { return DeviceLibrary.MAKE_FLASH_DRIVE_BOOTABLE(sourceDev, backupDev, isUefi, isVhd, label, settings); }
        public static uint SET_BACKUPDRIVE_FLASHBOOT_REG(IntPtr sourceDev, IntPtr backupDev, uint settings) { return DeviceLibrary.SET_BACKUPDRIVE_FLASHBOOT_REG(sourceDev, backupDev, settings); }
        public static uint CREATE_VHD(string vhdPath, ulong size, bool isGpt, uint settings) { return DeviceLibrary.CREATE_VHD(vhdPath, size, isGpt, settings); }
        public static uint ATTACH_VHD(string vhdPath, uint settings) { return DeviceLibrary.ATTACH_VHD(vhdPath, settings); }
        public static uint DETACH_VHD(string vhdPath, uint settings) { return DeviceLibrary.DETACH_VHD(vhdPath, settings); }
    }
}
