using System;

namespace BackupUtilities
{
    // shared: also needed by 005, 008, 011, 013, 015 (the rest of OSVersionInfo)
    public static partial class OSVersionInfo
    {
        // Windows XP, 32 or 64 bit (NT 5.1 and 5.2)
        public static bool IsWinXp32or64
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5; }
        }
    }
}
