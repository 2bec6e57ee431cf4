using System;
using System.Runtime.InteropServices;

namespace BackupSettings
{
	/// <summary>
	/// The Win32 calls of the settings window: the shell format dialog, window placement, disk
	/// geometry, the shell file info flags and the recycle bin size.
	/// </summary>
	internal static class NativeMethods
	{
		public enum SHFormatFlags : uint
		{
			SHFMT_ID_DEFAULT = 0xFFFF,
			SHFMT_OPT_FULL = 0x0001,
			SHFMT_OPT_SYSONLY = 0x0002
		}

		[Flags]
		public enum FileInfoFlags : uint
		{
			SHGFI_ICON = 0x000000100,
			SHGFI_DISPLAYNAME = 0x000000200,
			SHGFI_TYPENAME = 0x000000400,
			SHGFI_USEFILEATTRIBUTES = 0x000000010
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct Rect
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		/// <summary>
		/// SHQUERYRBINFO as a 32-bit process lays it out: the two sizes follow cbSize unpadded.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct SHQUERYRBINFO32
		{
			public int cbSize;
			public long i64Size;
			public long i64NumItems;
		}

		/// <summary>
		/// SHQUERYRBINFO as a 64-bit process lays it out, with cbSize padded to 8 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		private struct SHQUERYRBINFO64
		{
			public int cbSize;
			public long i64Size;
			public long i64NumItems;
		}

		[DllImport("shell32.dll")]
		public static extern uint SHFormatDrive(IntPtr hwnd, uint drive, SHFormatFlags fmtID, uint options);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetWindowRect(IntPtr hwnd, ref Rect rectangle);

		[DllImport("user32.dll")]
		public static extern IntPtr GetDesktopWindow();

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern int GetMachineTypeAttributes(ushort machine, ref uint machineTypeAttributes);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetDiskFreeSpace(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

		public const uint SHERB_NOCONFIRMATION = 0x00000001;
		public const uint SHERB_NOPROGRESSUI = 0x00000002;
		public const uint SHERB_NOSOUND = 0x00000004;

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		public static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
		private static extern int SHQueryRecycleBin32(string pszRootPath, ref SHQUERYRBINFO32 pSHQueryRBInfo);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
		private static extern int SHQueryRecycleBin64(string pszRootPath, ref SHQUERYRBINFO64 pSHQueryRBInfo);

		/// <summary>
		/// Bytes in the recycle bin of the drive, for a 32-bit process. 0 when the query fails.
		/// </summary>
		public static UInt64 InvokeSHQueryRecycleBin32(string drive)
		{
			var info = new SHQUERYRBINFO32 { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO32)) };
			return SHQueryRecycleBin32(drive, ref info) == 0 ? (UInt64)info.i64Size : 0;
		}

		/// <summary>
		/// Bytes in the recycle bin of the drive, for a 64-bit process. 0 when the query fails.
		/// </summary>
		public static UInt64 InvokeSHQueryRecycleBin64(string drive)
		{
			var info = new SHQUERYRBINFO64 { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO64)) };
			return SHQueryRecycleBin64(drive, ref info) == 0 ? (UInt64)info.i64Size : 0;
		}
	}
}
