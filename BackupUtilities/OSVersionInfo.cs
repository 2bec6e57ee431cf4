using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BackupUtilities
{
    /// <summary>
    /// Version and edition of the running Windows. The version comes from RtlGetVersion (which,
    /// unlike Environment.OSVersion, is not capped at 6.2 for programs without a manifest), the
    /// edition from GetProductInfo and the registry. Off Windows every test answers false.
    /// </summary>
    public static partial class OSVersionInfo
    {
        public static int mMajorVersion;
        public static int mMinorVersion;
        public static int mBuildNumber;
        // Product type of GetProductInfo (PRODUCT_*)
        public static uint mEdition;

        // Product types of the editions that have BitLocker (Professional, Enterprise, Education, Ultimate)
        private static readonly uint[] mProEditions = { 0x01, 0x04, 0x1B, 0x1C, 0x30, 0x31, 0x46, 0x48, 0x79, 0x7A, 0x7D, 0x7E, 0xA1, 0xA2, 0xA4, 0xA5 };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOW
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOW versionInfo);

        [DllImport("kernel32.dll")]
        private static extern bool GetProductInfo(int osMajorVersion, int osMinorVersion, int spMajorVersion, int spMinorVersion, out uint productType);

        static OSVersionInfo()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            mMajorVersion = Environment.OSVersion.Version.Major;
            mMinorVersion = Environment.OSVersion.Version.Minor;
            mBuildNumber = Environment.OSVersion.Version.Build;
            try
            {
                RTL_OSVERSIONINFOW info = new RTL_OSVERSIONINFOW();
                info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(RTL_OSVERSIONINFOW));
                if (RtlGetVersion(ref info) == 0)
                {
                    mMajorVersion = (int)info.dwMajorVersion;
                    mMinorVersion = (int)info.dwMinorVersion;
                    mBuildNumber = (int)info.dwBuildNumber;
                }
                if (mMajorVersion >= 6)
                {
                    GetProductInfo(mMajorVersion, mMinorVersion, 0, 0, out mEdition);
                }
            }
            catch (Exception)
            {
                // Keep what Environment.OSVersion gave
            }
        }

        public static bool IsWinXp32or64
        {
            get { return mMajorVersion == 5 && (mMinorVersion == 1 || mMinorVersion == 2); }
        }

        public static bool IsWinVista
        {
            get { return mMajorVersion == 6 && mMinorVersion == 0; }
        }

        public static bool IsWin7
        {
            get { return mMajorVersion == 6 && mMinorVersion == 1; }
        }

        // Windows 8 and 8.1
        public static bool IsWin8
        {
            get { return mMajorVersion == 6 && (mMinorVersion == 2 || mMinorVersion == 3); }
        }

        public static bool IsWin10
        {
            get { return mMajorVersion == 10 && mBuildNumber < 22000; }
        }

        // Windows 11 still reports 10.0; its builds start at 22000
        public static bool IsWin11
        {
            get { return mMajorVersion == 10 && mBuildNumber >= 22000; }
        }

        public static bool IsProVersion
        {
            get { return Array.IndexOf(mProEditions, mEdition) >= 0; }
        }

        public static bool IsWin7Pro
        {
            get { return IsWin7 && IsProVersion; }
        }

        public static bool IsWin8Pro
        {
            get { return IsWin8 && IsProVersion; }
        }

        public static bool IsWin10Pro
        {
            get { return IsWin10 && IsProVersion; }
        }

        public static bool IsWin11Pro
        {
            get { return IsWin11 && IsProVersion; }
        }

        public static bool Is64Bit
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static string Name
        {
            get
            {
                if (IsWinXp32or64) return "Windows XP";
                if (IsWinVista) return "Windows Vista";
                if (IsWin7) return "Windows 7";
                if (IsWin8) return mMinorVersion == 3 ? "Windows 8.1" : "Windows 8";
                if (IsWin10) return "Windows 10";
                if (IsWin11) return "Windows 11";
                return Environment.OSVersion.VersionString;
            }
        }

        // Edition name as Windows keeps it, e.g. "Professional"
        public static string Edition
        {
            get
            {
                try
                {
                    return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", null) as string ?? string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }
    }
}
