using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BackupUtilities.Shared;

namespace BackupUtilities
{
    /// <summary>
    /// The user's media (library) folders: documents, pictures, music and videos, the ones the
    /// item browsers show under the libraries node and the restore destination tree at the Windows
    /// drive root, each with its shell name and icon. A folder that doesn't exist is left out.
    /// </summary>
    public class MediaFolders
    {
        public class MediaInfo
        {
            public DirectoryInfo mDirInfo;
            public string mDisplayName;
            public ImageSource FolderIcon;
        }

        public IList<MediaInfo> GetMediaFolders(Logging log)
        {
            List<MediaInfo> folders = new List<MediaInfo>();
            foreach (Func<string> folder in new Func<string>[] { GetSpecialFolderPath.GetDocumentsFolder, GetSpecialFolderPath.GetPicturesFolder,
                GetSpecialFolderPath.GetMusicFolder, GetSpecialFolderPath.GetVideoFolder })
            {
                try
                {
                    string path = folder();
                    if (!String.IsNullOrEmpty(path) && Directory.Exists(path))
                        folders.Add(CreateMediaInfo(path, log));
                }
                catch (Exception ex)
                {
                    log?.LogError("GetMediaFolders: Exception error=" + ex.Message);
                }
            }
            return folders;
        }

        /// <summary>
        /// The shell's display name and small icon; without the shell the folder name and no icon.
        /// </summary>
        private static MediaInfo CreateMediaInfo(string path, Logging log)
        {
            MediaInfo info = new MediaInfo { mDirInfo = new DirectoryInfo(path) };
            info.mDisplayName = info.mDirInfo.Name;
            try
            {
                NativeMethods.SHFILEINFO shFile = new NativeMethods.SHFILEINFO();
                if (NativeMethods.SHGetFileInfo(path, NativeMethods.FILE_ATTRIBUTE_NORMAL, out shFile, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)),
                    NativeMethods.SHGFI_ICON | NativeMethods.SHGFI_DISPLAYNAME) != 0)
                {
                    info.mDisplayName = shFile.szDisplayName;
                    info.FolderIcon = Imaging.CreateBitmapSourceFromHIcon(shFile.hIcon, new Int32Rect(0, 0, 16, 16), BitmapSizeOptions.FromEmptyOptions());
                    NativeMethods.DestroyIcon(shFile.hIcon);
                }
            }
            catch (Exception ex)
            {
                log?.LogError("GetMediaFolders: Shell info exception error=" + ex.Message + " folder=" + path);
            }
            return info;
        }
    }
}
