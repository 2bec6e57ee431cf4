using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;

namespace RestoreData.TreeBrowser.Model
{
    /// <summary>
    /// The folder listing that the target tree (TargetRootController) also uses in 008, which links this file.
    /// </summary>
    public static partial class FileSystemDataService
    {
        /// <summary>
        /// The sub-folders of path by name. Within a backup version (isParentVer) every folder is
        /// backed-up data and is listed; elsewhere, e.g. a drive root, hidden system folders
        /// ("System Volume Information", "$RECYCLE.BIN") are left out.
        /// </summary>
        public static IList<DirectoryInfo> GetChildDirectories(string path, bool isParentVer)
        {
            try
            {
                FileAttributes hiddenSystem = FileAttributes.Hidden | FileAttributes.System;
                return new DirectoryInfo(path).GetDirectories()
                    .Where(x => isParentVer || (x.Attributes & hiddenSystem) != hiddenSystem)
                    .OrderBy(x => x.Name).ToList();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
