using System;
using System.Drawing;
using System.Runtime.InteropServices;

using BackupUtilities;

namespace RestoreData.TreeBrowser.Converters
{
    /// <summary>
    /// The shell's icon for a file name (by its extension; the file need not exist).
    /// </summary>
    public static class FileToIconConverter
    {
        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;

        /// <summary>
        /// The application icon when the shell has none for the name.
        /// </summary>
        public static Icon GetFileIcon(string fileName)
        {
            try
            {
                NativeMethods.SHFILEINFO shFile = new NativeMethods.SHFILEINFO();
                if (NativeMethods.SHGetFileInfo(fileName, NativeMethods.FILE_ATTRIBUTE_NORMAL, out shFile, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)),
                    NativeMethods.SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES) != 0 && shFile.hIcon != IntPtr.Zero)
                {
                    Icon icon = (Icon)Icon.FromHandle(shFile.hIcon).Clone();
                    NativeMethods.DestroyIcon(shFile.hIcon);
                    return icon;
                }
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetFileIcon: Exception error=" + ex.Message + " file=" + fileName);
            }
            return SystemIcons.Application;
        }
    }
}
