using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities.Shared;

namespace BackupSettings.TreeBrowser
{
    /// <summary>
    /// Reads drives, folders and files for the item browser trees. A folder that can't be read
    /// gives null, which the controllers skip.
    /// </summary>
    public static partial class FileSystemDataService
    {
        /// <summary>
        /// Root folders of the ready drives. The job browser lists every fixed, removable and
        /// network drive; otherwise only the source device's letters (GetSpecialFolderPath.mSourceDriveLetters).
        /// </summary>
        public static IEnumerable<DirectoryInfo> GetSourceDrives(bool jobBrowser)
        {
            List<DirectoryInfo> drives = new List<DirectoryInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                        continue;
                    if (jobBrowser)
                    {
                        if (drive.DriveType != System.IO.DriveType.Fixed && drive.DriveType != System.IO.DriveType.Removable && drive.DriveType != System.IO.DriveType.Network)
                            continue;
                    }
                    else if (String.IsNullOrEmpty(GetSpecialFolderPath.mSourceDriveLetters) ||
                        GetSpecialFolderPath.mSourceDriveLetters.IndexOf(drive.Name[0].ToString(), StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    drives.Add(drive.RootDirectory);
                }
                catch (Exception)
                { }
            }
            return drives;
        }

        public static IList<DirectoryInfo> GetChildDirectories(string path)
        {
            try
            {
                return new DirectoryInfo(path).GetDirectories().OrderBy(x => x.Name).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static IList<FileInfo> GetChildFiles(string path)
        {
            try
            {
                return new DirectoryInfo(path).GetFiles().OrderBy(x => x.Name).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
