/*
 * Copies every file in the pattern's folder that matches its file-name part into a destination
 * folder, overwriting copies already there. The first failure is logged and ends the copy; files
 * copied before it stay.
 */
using System;
using System.IO;

namespace BackupUtilities
{
    public static class FileRoutines
    {
        /// <summary>
        /// Copies the files a pattern names (folder\*.ext, or one file) into a folder, creating it.
        /// </summary>
        public static void CopyFolder(string sourcePattern, string destFolder, object options, Logging log)
        {
            try
            {
                string folder = Path.GetDirectoryName(sourcePattern);
                string pattern = Path.GetFileName(sourcePattern);
                Directory.CreateDirectory(destFolder);
                foreach (string file in Directory.GetFiles(folder, pattern))
                {
                    // Files keep their own names; true lets File.Copy replace an existing file of
                    // the same name.
                    File.Copy(file, Path.Combine(destFolder, Path.GetFileName(file)), true);
                }
            }
            catch (Exception ex)
            {
                log.LogError("CopyFolder: " + sourcePattern + " Exception error=" + ex.Message);
            }
        }
    }
}
