using System;
using System.IO;

namespace BackupUtilities
{
    /// <summary>
    /// Helpers the restore window (010) calls.
    /// </summary>
    public static partial class BackupUtil
    {
        /// <summary>
        /// The original path of a path inside a backup version folder. A version folder is named
        /// "yyMMdd-HHmm@~" and its kind; below it each source drive has a folder named by its
        /// letter, so "E:\Backups\230102-1530@~#\C\Users\a.txt" gives "C:\Users\a.txt" and sets
        /// isVersion. Any other path comes back as it is.
        /// </summary>
        public static string RemoveVersionFolder(string path, ref bool isVersion)
        {
            isVersion = false;
            if (String.IsNullOrEmpty(path))
                return path;

            int marker = path.IndexOf("@~");
            if (marker < 11)
                return path;

            isVersion = true;
            int separator = path.IndexOf('\\', marker);
            // The version folder itself has no original path.
            if (separator < 0 || separator + 1 >= path.Length)
                return path;

            string rest = separator + 2 < path.Length ? path.Substring(separator + 2).TrimStart('\\') : String.Empty;
            return path[separator + 1] + ":\\" + rest;
        }

        /// <summary>
        /// "target\version" of a path in or below a version folder, so
        /// "E:\Backups\230102-1530@~#\C\" gives "E:\Backups\230102-1530@~#"; any other path as
        /// it is, less a trailing '\'.
        /// </summary>
        public static string VersionFolder(string path)
        {
            int marker = path.IndexOf("@~");
            return marker == -1 ? path.TrimEnd('\\') : (path + "\\").Substring(0, (path + "\\").IndexOf('\\', marker));
        }

        /// <summary>
        /// A file or folder name may not hold any of \ / : * ? " &lt; &gt; |.
        /// </summary>
        public static bool IsIllegalCharacter(string name)
        {
            return name.IndexOfAny(new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) != -1;
        }

        /// <summary>
        /// Deletes a file, read-only or not.
        /// </summary>
        public static void DelFile(string path)
        {
            if (Alphaleonis.Win32.Filesystem.File.Exists(path))
            {
                Alphaleonis.Win32.Filesystem.File.SetAttributes(path, FileAttributes.Normal);
                Alphaleonis.Win32.Filesystem.File.Delete(path);
            }
        }

        /// <summary>
        /// True while another program holds the file open (it can't be opened exclusively). A
        /// missing file is not in use.
        /// </summary>
        public static bool IsFileinUse(Alphaleonis.Win32.Filesystem.FileInfo file)
        {
            if (!file.Exists)
                return false;
            try
            {
                using (Alphaleonis.Win32.Filesystem.File.Open(file.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }
}
