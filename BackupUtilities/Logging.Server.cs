using System;
using System.IO;
using System.Reflection;

namespace BackupUtilities
{
    /// <summary>
    /// The paths of the device, partition and VHD lists the server keeps beside the programs,
    /// and the product and platform the server names its tasks and folders after.
    /// </summary>
    public partial class Logging
    {
        public static string mDeviceListName = "DeviceList.xml";
        public static string mVhdListName = "VhdList.xml";

        public static string GetProductString
        {
            get { return ((AssemblyProductAttribute)Attribute.GetCustomAttribute(typeof(Logging).Assembly, typeof(AssemblyProductAttribute), false)).Product; }
        }

        public static Platform GetPlatform()
        {
            return Environment.Is64BitOperatingSystem ? Platform.x64 : Platform.Standard;
        }

        public static string GetDeviceListPath()
        {
            return Path.Combine(GetAppPath(), mDeviceListName);
        }

        public static string GetVhdListPath()
        {
            return Path.Combine(GetAppPath(), mVhdListName);
        }

        // The drives hidden for ransomware protection are the device list's (its disabledevice element)
        public static string GetRansomwareDeviceListPath()
        {
            return GetDeviceListPath();
        }

        // The partition layout made for a target device, and the one the user edited
        public static string GetPartitionListPath(string signature)
        {
            return Path.Combine(GetAppPath(), "PartitionList-" + signature + ".xml");
        }

        public static string GetUserPartitionListPath(string signature)
        {
            return Path.Combine(GetAppPath(), "UserPartitionList-" + signature + ".xml");
        }
    }
}
