using System;
using System.Management;

namespace BackupUtilities
{
    /// <summary>
    /// The maker of this PC and the key its firmware opens the boot menu with, for the USB boot
    /// wizard of the message window.
    /// </summary>
    public static partial class BackupUtil
    {
        public const string Oem_None = "None";

        // Manufacturer (as Windows reports it, start of the name) and its boot menu key
        private static readonly string[,] mOemBootKeys =
        {
            { "Dell", "F12" }, { "HP", "F9" }, { "Hewlett-Packard", "F9" }, { "Lenovo", "F12" }, { "Acer", "F12" },
            { "ASUS", "F8" }, { "TOSHIBA", "F12" }, { "Samsung", "F10" }, { "Sony", "F11" }, { "Micro-Star", "F11" }
        };

        /// <summary>
        /// The maker of this PC when its boot menu key is known, else Oem_None.
        /// </summary>
        public static string GetSourcePcOem(out string bootKey)
        {
            bootKey = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject system in searcher.Get())
                    {
                        string manufacturer = Convert.ToString(system["Manufacturer"]).Trim();
                        for (int i = 0; i < mOemBootKeys.GetLength(0); i++)
                        {
                            if (manufacturer.StartsWith(mOemBootKeys[i, 0], StringComparison.OrdinalIgnoreCase))
                            {
                                bootKey = mOemBootKeys[i, 1];
                                return manufacturer;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // No WMI: the maker stays unknown
            }
            return Oem_None;
        }
    }
}

namespace BackupUtilities.Shared
{
    public static partial class GetSpecialFolderPath
    {
        public static string GetProgramFilesX86Folder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        }
    }
}
