/*
 * Returns the paths of Windows and user shell folders, mostly straight from
 * Environment.GetFolderPath, with fallbacks where that can come back empty or the folder has no
 * SpecialFolder entry. The Windows folder falls back to the SystemRoot variable and then to a
 * fixed path, and Downloads is built under the profile. The OneDrive folder comes from the
 * OneDrive client's registry value, then the OneDrive variable, then a folder under the profile.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace BackupUtilities.Shared
{
    /// <summary>
    /// Paths of the Windows and user shell folders, without a trailing separator.
    /// </summary>
    public static partial class GetSpecialFolderPath
    {
        public static string GetWindowsFolder()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // GetFolderPath gives an empty string when the folder can't be found; then SystemRoot
            // is tried, then the usual default.
            return path != string.Empty ? path : (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows");
        }

        public static string GetProfileFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        public static string GetDesktopFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        public static string GetDocumentsFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public static string GetMusicFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        }

        public static string GetPicturesFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }

        public static string GetVideoFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        }

        public static string GetDownloadsFolder()
        {
            // SpecialFolder has no Downloads entry, so this is the profile path plus \Downloads
            // (C:\Users\x gives C:\Users\x\Downloads). The result isn't checked to exist.
            return GetProfileFolder() + @"\Downloads";
        }

        // The OneDrive folder of the user, as the OneDrive client records it
        public static string GetSkyDriveFolder(Logging log)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive"))
                {
                    // A missing key gives null here through ?., and a missing or non-string value
                    // gives null through as, so both fall through to the fallbacks.
                    string folder = key?.GetValue("UserFolder") as string;
                    if (!string.IsNullOrEmpty(folder))
                    {
                        return folder;
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry failure is logged and the fallbacks below still apply.
                log.LogError("GetSkyDriveFolder: Exception error=" + ex.Message);
            }
            // Neither fallback is checked to exist.
            return Environment.GetEnvironmentVariable("OneDrive") ?? GetProfileFolder() + @"\OneDrive";
        }
    }
}
