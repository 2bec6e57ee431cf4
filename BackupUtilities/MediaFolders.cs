using System;
using System.Collections.Generic;
using System.IO;
using BackupUtilities.Shared;

namespace BackupUtilities
{
    /// <summary>
    /// The user's media (library) folders: documents, pictures, music and videos, the ones the
    /// item browsers show under the libraries node. A folder that doesn't exist is left out.
    /// </summary>
    public class MediaFolders
    {
        public class MediaInfo
        {
            public DirectoryInfo mDirInfo;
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
                        folders.Add(new MediaInfo { mDirInfo = new DirectoryInfo(path) });
                }
                catch (Exception ex)
                {
                    log?.LogError("GetMediaFolders: Exception error=" + ex.Message);
                }
            }
            return folders;
        }
    }
}
