/*
 * P/Invoke declarations for the restore window: a path's shell display name and icon, the remote
 * name behind a mapped drive letter, a known folder's path, and the program a file type or
 * protocol opens with. WNetGetConnection, SHGetKnownFolderPath and AssocQueryString return 0 on
 * success, while SHGetFileInfo returns nonzero. Callers allocate each StringBuilder and pass its
 * capacity in the length argument.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BackupUtilities
{
    /// <summary>
    /// Shell, network and file-association declarations the restore window calls.
    /// </summary>
    public static partial class NativeMethods
    {
        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        public const uint SHGFI_ICON = 0x100;
        public const uint SHGFI_DISPLAYNAME = 0x200;

        /// <summary>
        /// The layout must match the native SHFILEINFO, because Marshal.SizeOf of this struct is
        /// passed as cbFileInfo. The two strings are held inline at 260 and 80 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Returns nonzero on success with the icon and display-name flags. With SHGFI_ICON, the
        /// hIcon in the struct is a new handle that the caller owns.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern int SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Releases the icon that SHGetFileInfo returns with SHGFI_ICON.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The remote name of a mapped drive ("Z:"); the buffer stays empty for a local drive.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        public static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public enum ResourceScope : uint
        {
            RESOURCE_CONNECTED = 1,
            RESOURCE_GLOBALNET = 2,
            RESOURCE_REMEMBERED = 3
        }

        public enum ResourceType : uint
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2
        }

        [Flags]
        public enum ResourceUsage : uint
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_ATTACHED = 0x00000010
        }

        public enum ResourceDisplayType : uint
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0,
            RESOURCEDISPLAYTYPE_DOMAIN = 1,
            RESOURCEDISPLAYTYPE_SERVER = 2,
            RESOURCEDISPLAYTYPE_SHARE = 3
        }

        public static class KnownFolder
        {
            public static readonly Guid OneDrive = new Guid("A52BBA46-E9E1-435F-B3D9-28DAA648C0F6");
        }

        /// <summary>
        /// Returns an HRESULT, 0 on success. The out string marshaller copies the native path and
        /// frees the native buffer.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        [Flags]
        public enum AssocF : uint
        {
            None = 0,
            IsProtocol = 0x00001000
        }

        public enum AssocStr
        {
            Command = 1,
            Executable = 2
        }

        /// <summary>
        /// On entry, pcchOut holds the StringBuilder's capacity in characters. With IsProtocol,
        /// pszAssoc is a protocol name rather than an extension.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string pszExtra, [Out] StringBuilder pszOut, ref uint pcchOut);
    }
}
