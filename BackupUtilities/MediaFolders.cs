using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BackupUtilities
{
    /// <summary>
    /// The user's media folders (Desktop, Documents, Downloads, Music, Pictures, Videos) that the
    /// folder browsers list at the Windows drive root, each with its shell name and icon.
    /// </summary>
    public class MediaFolders
    {
        public class MediaInfo
        {
            public string mDisplayName;
            public DirectoryInfo mDirInfo;
            public ImageSource FolderIcon;
        }

        /// <summary>
        /// The folders that exist; a folder that can't be read is logged and left out.
        /// </summary>
        public List<MediaInfo> GetMediaFolders(Logging log)
        {
            List<MediaInfo> folders = new List<MediaInfo>();
            string[] paths =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Shared.GetSpecialFolderPath.GetDownloadsFolder(),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            };

            foreach (string path in paths)
            {
                try
                {
                    if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                        continue;

                    MediaInfo info = new MediaInfo { mDirInfo = new DirectoryInfo(path) };
                    info.mDisplayName = info.mDirInfo.Name;

                    NativeMethods.SHFILEINFO shFile = new NativeMethods.SHFILEINFO();
                    if (NativeMethods.SHGetFileInfo(path, NativeMethods.FILE_ATTRIBUTE_NORMAL, out shFile, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)),
                        NativeMethods.SHGFI_ICON | NativeMethods.SHGFI_DISPLAYNAME) != 0)
                    {
                        info.mDisplayName = shFile.szDisplayName;
                        info.FolderIcon = Imaging.CreateBitmapSourceFromHIcon(shFile.hIcon, new Int32Rect(0, 0, 16, 16), BitmapSizeOptions.FromEmptyOptions());
                    }
                    folders.Add(info);
                }
                catch (Exception ex)
                {
                    log?.LogError("GetMediaFolders: Exception error=" + ex.Message + " folder=" + path);
                }
            }
            return folders;
        }
    }
}
