/*
 * Declares the kernel32 calls and structures the backup engines use to open files, directories and
 * reparse points, copy their streams with BackupRead and BackupWrite, restore times, short names
 * and links, and query or set reparse data through DeviceIoControl. The structures use sequential
 * layout and Win32 field order, so they can be passed straight to the calls declared after them.
 * SET_FOLDER_PERMISSIONS passes its arguments on to Stubs.DeviceLibrary unchanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace BackupUtilities
{
    /// <summary>
    /// Win32 declarations of the suite, and the exports of its own device library (Stubs.DeviceLibrary).
    /// Each part adds the declarations it calls in its own partial file.
    /// </summary>
    public static partial class NativeMethods
    {
        /// <summary>
        /// The enum is uint because GENERIC_READ, 0x80000000, does not fit in an int. Values
        /// combine by OR: GENERIC_READ | GENERIC_WRITE gives 0xC0000000.
        /// </summary>
        [Flags]
        public enum FileAccessAPI : uint
        {
            /// <summary>
            /// Zero access opens a handle that can query attributes and file information without
            /// reading or writing data.
            /// </summary>
            ZERO = 0,
            ACCESS_SYSTEM_SECURITY = 0x01000000,
            GENERIC_ALL = 0x10000000,
            GenericAll = GENERIC_ALL,
            GENERIC_WRITE = 0x40000000,
            GENERIC_READ = 0x80000000
        }

        [Flags]
        public enum FileFlags : uint
        {
            Directory = 0x00000010,
            SECURITY_CONTEXT_TRACKING = 0x00040000,
            SECURITY_EFFECTIVE_ONLY = 0x00080000,
            /// <summary>
            /// Opens the reparse point itself rather than the file or folder it points to;
            /// FSCTL_GET_REPARSE_POINT and FSCTL_SET_REPARSE_POINT need such a handle.
            /// </summary>
            FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000,
            OpenReparsePoint = FILE_FLAG_OPEN_REPARSE_POINT,
            /// <summary>
            /// CreateFile needs this flag to open a directory handle, and it lets backup and
            /// restore privileges override access checks.
            /// </summary>
            FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
            BackupSemantics = FILE_FLAG_BACKUP_SEMANTICS,
            FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000,
            SequentialScan = FILE_FLAG_SEQUENTIAL_SCAN
        }

        // Hard link bookkeeping: a class, so a count taken out of a Hashtable changes in place
        public class HardLinkInfo
        {
            public ulong fileId;
            public uint linkCount;
            public string fileName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BY_HANDLE_FILE_INFORMATION
        {
            public FileAttributes FileAttributes;
            public FILETIME CreationTime;
            public FILETIME LastAccessTime;
            public FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            /// <summary>
            /// The size is split in two: (FileSizeHigh &lt;&lt; 32) | FileSizeLow. For example,
            /// high 1 and low 0x10 gives 4294967312 bytes.
            /// </summary>
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            /// <summary>
            /// Together with VolumeSerialNumber, FileIndexHigh and FileIndexLow identify a file on
            /// its volume, so two names with the same index are hard links to one file.
            /// </summary>
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CREATEFILE2_EXTENDED_PARAMETERS
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf of this structure before CreateFile2 is called.
            /// </summary>
            public int nSize;
            public int nFileAttributes;
            public int nFileFlags;
            public int nSecurityQosFlags;
            public IntPtr lpSecurityAttributes;
            public IntPtr hTemplateFile;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct REPARSE_DATA_BUFFER
        {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            /// <summary>
            /// 16 * 1024 - 8 = 16376 bytes. With the 8-byte header (a uint and two ushorts), the
            /// whole structure is 16384 bytes, the largest reparse data Windows allows.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16 * 1024 - 8)]
            public byte[] PathBuffer;
        }

        public const int FSCTL_SET_REPARSE_POINT = 0x000900A4;
        public const int FSCTL_GET_REPARSE_POINT = 0x000900A8;
        public const int SYMBOLIC_LINK_FLAG_DIRECTORY = 1;
        /// <summary>
        /// A short, so it can be passed by ref short to DeviceIoControl2 with an input size of 2.
        /// </summary>
        public const short COMPRESSION_FORMAT_DEFAULT = 1;

        public delegate int PartitionDeviceMsgDelegate(PipeServer.MessageStruct ms);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string fileName, FileAccessAPI desiredAccess, FileShare shareMode, IntPtr securityAttributes,
            FileMode creationDisposition, FileFlags flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile2(string fileName, FileAccessAPI desiredAccess, FileShare shareMode, FileMode creationDisposition,
            ref CREATEFILE2_EXTENDED_PARAMETERS createExParams);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION fileInformation);

        /// <summary>
        /// context starts as IntPtr.Zero and must be passed back unchanged on each call for the
        /// same file. A last call with abort true frees it. bytesRead 0 marks the end of the
        /// streams. The caller must pin the buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern unsafe bool BackupRead(SafeFileHandle file, byte* buffer, int bytesToRead, ref int bytesRead, bool abort, bool processSecurity, ref IntPtr context);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern unsafe bool BackupWrite(SafeFileHandle file, byte* buffer, int bytesToWrite, ref int bytesWritten, bool abort, bool processSecurity, ref IntPtr context);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetFileTime(SafeFileHandle file, ref FILETIME creationTime, ref FILETIME lastAccessTime, ref FILETIME lastWriteTime);

        /// <summary>
        /// Returns nonzero on success. Because of SetLastError, the error code on failure comes
        /// from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int DeviceIoControl(SafeFileHandle device, int ioControlCode, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize,
            ref int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        public static extern int DeviceIoControl2(SafeFileHandle device, int ioControlCode, ref short inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize,
            ref int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

        /// <summary>
        /// Win32 returns a one-byte BOOLEAN here, not a four-byte BOOL, so only one byte is read.
        /// Pass SYMBOLIC_LINK_FLAG_DIRECTORY when the target is a folder.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CreateSymbolicLink(string symlinkFileName, string targetFileName, int flags);

        /// <summary>
        /// Returns the length of the path. When the buffer is too small, it returns the size needed
        /// instead, and 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder filePath, int filePathLength, int flags);

        /// <summary>
        /// Returns the number of characters copied. When the buffer is too small, it returns the
        /// size needed, and 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetShortPathName(string longPath, [Out] char[] shortPath, int bufferLength);

        [DllImport("kernel32.dll", EntryPoint = "SetFileShortNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetFileShortName(SafeFileHandle file, string shortName);

        // Copies the owner and access rules of a source folder to its backup folder (device library)
        public static uint SET_FOLDER_PERMISSIONS(string sourceFolder, string destFolder, bool isWinXp, bool hasAdministratorsSid)
        {
            return Stubs.DeviceLibrary.SET_FOLDER_PERMISSIONS(sourceFolder, destFolder, isWinXp, hasAdministratorsSid);
        }
    }
}
