using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using BackupUtilities;
using RestoreData.TreeBrowser.Controllers;
using SqlItemQueue;

using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;

namespace RestoreData.TreeBrowser.Model
{
    /// <summary>
    /// Reads the version folders, folders and files of the backups for the restore trees, from the
    /// backup drives or from a cloud catalogue (.db3). A folder that can't be read gives null,
    /// which the controllers skip.
    /// </summary>
    public static partial class FileSystemDataService
    {
        /// <summary>
        /// The version folders ("yyMMdd-HHmm@~#" and the like) of a data job below its target
        /// folder, oldest first: those the job's versions database lists, or, without any, the
        /// version folders in targetDir.
        /// </summary>
        public static IList<DirectoryInfo> GetVersionDirectories(string targetDir, Guid job)
        {
            try
            {
                List<DirectoryInfo> versions = new List<DirectoryInfo>();
                var versionDb = new SQLiteFileVersions(((ShortGuid)job).ToString(), true, MainWindow.Instance.mAppLog);
                foreach (string folder in versionDb.GetVersionFolders())
                {
                    string path = BackupUtil.VersionFolder(folder);
                    if (path.StartsWith(targetDir, StringComparison.OrdinalIgnoreCase) && Alphaleonis.Win32.Filesystem.Directory.Exists(path) &&
                        !versions.Any(x => x.FullName.TrimEnd('\\').Equals(path, StringComparison.OrdinalIgnoreCase)))
                    {
                        versions.Add(new DirectoryInfo(path));
                    }
                }
                if (versions.Count == 0)
                {
                    versions = new DirectoryInfo(targetDir).GetDirectories()
                        .Where(x => x.Name.Length >= 13 && x.Name[6] == '-' && x.Name.Contains("@~"))
                        .OrderBy(x => x.Name).ToList();
                }
                return versions;
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetVersionDirectories: Exception error=" + ex.Message + " folder=" + targetDir);
                return null;
            }
        }

        /// <summary>
        /// The files of path by name, as rows of the file list.
        /// </summary>
        public static IEnumerable<FileDisplayItem> GetChildFiles(string path)
        {
            try
            {
                return new DirectoryInfo(path).GetFiles().OrderBy(x => x.Name)
                    .Select(x => new FileDisplayItem { Name = x.Name, FileSize = x.Length, Date = x.LastWriteTime }).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The sub-folders of a cloud folder node, read from its catalogue (mObj) by its CloudId.
        /// </summary>
        public static IList<DirectoryDisplayItem> GetCloudFolders(DirectoryDisplayItem parent, CloudDriveDataTypes type)
        {
            try
            {
                string database = (string)parent.mObj;
                List<DirectoryDisplayItem> folders = new List<DirectoryDisplayItem>();
                SQLiteCloudDrive cloud = new SQLiteCloudDrive(database, MainWindow.Instance.mAppLog);
                cloud.mCallback = (item, db) =>
                {
                    folders.Add(new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.Folder)
                    {
                        Name = item.FileName,
                        Path = parent.Path.TrimEnd('\\') + "\\" + item.FileName,
                        CloudId = item.Id,
                        mObj = db,
                        IsCloudPath = true,
                        Attrib = (FileAttributes)item.Attributes,
                        ItemIndex = parent.ItemIndex
                    });
                    return 0;
                };
                int count = 0;
                cloud.GetFolderChildItems(parent.CloudId, (ushort)type, DatabaseQueryOrder.ByNameAsc, ref count);
                return folders;
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetCloudFolders: Exception error=" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The files of a cloud folder node. A row's ID is the store id and the catalogue,
        /// "&lt;id&gt;\&lt;catalogue .db3 path&gt;", the cloud file source of a restore job.
        /// </summary>
        public static IEnumerable<FileDisplayItem> GetCloudFiles(DirectoryDisplayItem parent, CloudDriveDataTypes type)
        {
            try
            {
                List<FileDisplayItem> files = new List<FileDisplayItem>();
                SQLiteCloudDrive cloud = new SQLiteCloudDrive((string)parent.mObj, MainWindow.Instance.mAppLog);
                cloud.mCallback = (item, db) =>
                {
                    files.Add(new FileDisplayItem
                    {
                        Name = item.FileName,
                        ID = item.Id + "\\" + db,
                        FileSize = (long)item.FileSize,
                        Date = DateTime.FromFileTime((long)item.LastWriteTime)
                    });
                    return 0;
                };
                int count = 0;
                cloud.GetFolderChildItems(parent.CloudId, (ushort)type, DatabaseQueryOrder.ByNameAsc, ref count);
                return files;
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetCloudFiles: Exception error=" + ex.Message);
                return null;
            }
        }
    }
}
