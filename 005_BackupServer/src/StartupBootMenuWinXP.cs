using System;
using System.IO;

using BackupUtilities;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using OperatingSystem = BackupUtilities.OperatingSystem;

namespace BackupServer
{
    /// <summary>
    /// Keeps the backup menu in boot.ini at the root of the running Windows drive. The entry has no
    /// separate id, so the menu name itself is what gets stored in the config and matched on later.
    /// </summary>
    class StartupBootMenuWinXP : StartupBootMenu
    {
        // String for the Start menu in the boot.ini file
        private string mMenuName = string.Empty;

        /// <summary>
        /// Create the StartupBootMenuWinXP for a particular 'menu' string
        /// </summary>
        /// <param name="bootMenu"></param>
        public StartupBootMenuWinXP(string bootMenu)
            : base(bootMenu)
        {
            mMenuName = bootMenu;
        }

        /// <summary>
        /// Check if the start menu exists.
        /// The boot.ini file is a system hidden file, so we need to get the attributes for the old setting, then toggle the attributes for writing,
        /// and re-check that the call succeeded.
        /// If the start menu has been created, we then log the start menu Id to the config file, so we know not to touch the start menu if the backup
        /// is ended abruptly.
        /// It's important to ensure that no exceptions are thrown, because this will cause the backup to fail.
        /// </summary>
        /// <returns>Whether the start menu exists</returns>
        public override bool GetStartMenu()
        {
            bool bStartMenu = false;

            // First, we need to get the attributes of the current file, then modify it to be writeable, and finally reinstate it at the end
            try
            {
                // Only the first character of the Windows folder is used, so "C:\Windows" gives
                // "C:\boot.ini".
                string pathBootIni = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0] + @":\boot.ini";
                FileAttributes fileAttrs = File.GetAttributes(pathBootIni);
                // boot.ini usually carries hidden, system or read-only flags. They are cleared so
                // the file can be opened, and the saved flags are put back once the file has been
                // read.
                File.SetAttributes(pathBootIni, FileAttributes.Normal);
                foreach (string asLine in File.ReadAllLines(pathBootIni))
                {
                    // A line counts as a match if it contains the menu name anywhere in the file,
                    // not only in the [operating systems] section.
                    if (asLine.IndexOf(mMenuName) != -1)
                    {
                        bStartMenu = true;
                        break;
                    }
                }
                File.SetAttributes(pathBootIni, fileAttrs);

                if (bStartMenu)
                {
                    BackupConfig.Instance.StartupBootMenuItemId = mMenuName;
                }
                else
                {
                    BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
                }
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("StartupBootMenuWinXP::GetStartMenu: Exception error=" + err.Message);
                // Errors are logged and reported as "no menu", so a failure here never throws into
                // the backup.
                bStartMenu = false;
            }

            return bStartMenu;
        }

        /// <summary>
        /// Create the start menu, and save the start menu Id in the temp config file.
        /// The boot.ini file is a system hidden file, so we need to get the attributes for the old setting, then toggle the attributes for writing,
        /// and re-check that the call succeeded.
        /// It's important to ensure that no exceptions are thrown, because this will cause the backup to fail.
        /// </summary>
        /// <returns>Success of creating the start menu</returns>
        public override bool CreateStartMenu()
        {
            bool bSuccess = true;

            try
            {
                // Delete any pre-existing start menu. This can arise if Windows was shut down while on the backup boot menu
                RemoveStartMenu(false);

                string pathBootIni = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0] + @":\boot.ini";
                FileAttributes fileAttrs = File.GetAttributes(pathBootIni);
                File.SetAttributes(pathBootIni, FileAttributes.Normal);

                // Add the start menu entry
                int nLine = 0;
                bool bMatched = false;
                string[] asIni = File.ReadAllLines(pathBootIni);
                // One extra slot holds the duplicated entry.
                string[] asNewIni = new string[asIni.Length + 1];

                foreach (string iniLine in asIni)
                {
                    if (bMatched)
                    {
                        asNewIni[nLine++] = iniLine;

                        // Increment the partition ID (as it's starting at (0,0), vs (1,1) in Windows] & modify the display
                        char partitionId = iniLine[21];
                        string newString = iniLine.Substring(0, 21);
                        ushort code = (ushort)(partitionId + (ushort)0x0001);
                        partitionId = (char)code;
                        newString += partitionId;
                        newString += iniLine.Substring(22);
                        // Find the first quote mark
                        int posFirstQuote = newString.IndexOf('"');
                        // Find the second quote mark
                        int posSecondQuote = newString.IndexOf('"', posFirstQuote + 1);
                        // Write out this line, with the new menu name in place
                        string winXPMenu = newString.Substring(0, posFirstQuote + 1) + mMenuName + newString.Substring(posSecondQuote);

                        asNewIni[nLine++] = winXPMenu;
                        // Only the first line after the section header is duplicated.
                        bMatched = false;
                    }
                    else if (iniLine.IndexOf("[operating systems]") == -1)
                    {
                        asNewIni[nLine++] = iniLine;
                    }
                    else
                    {
                        asNewIni[nLine++] = iniLine;
                        bMatched = true;
                    }
                }
                File.WriteAllLines(pathBootIni, asNewIni);
                File.SetAttributes(pathBootIni, fileAttrs);

                // Once the start menu has been created successfully, save off the menu Id so we can remove gracefully if the backup is aborted
                BackupConfig.Instance.StartupBootMenuItemId = mMenuName;
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("StartupBootMenuWinXP::CreateStartMenu: Exception error=" + err.Message);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Remove the start menu
        /// The boot.ini file is a system hidden file, so we need to get the attributes for the old setting, then toggle the attributes for writing,
        /// and re-check that the call succeeded.
        /// It's important to ensure that no exceptions are thrown, because this will cause the backup to fail.
        /// </summary>
        /// <returns>Whether the start menu was removed</returns>
        public override bool RemoveStartMenu(bool removeFromBackupDrive)
        {
            bool bSuccess = true;

            try
            {
                string pathBootIni = string.Empty;
                // The backup drive's boot.ini is used only when the drive lookup succeeds. If the
                // lookup fails, the method returns before any file is touched.
                if (removeFromBackupDrive)
                {
                    char wdrive = ':';
                    if (GetBackupWindowsDrive(ref wdrive))
                    {
                        // A letter outside C to Z leaves the path empty. The attribute call then
                        // throws, and the method returns false.
                        if (wdrive >= 'C' && wdrive <= 'Z')
                            pathBootIni = wdrive + @":\boot.ini";
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                    pathBootIni = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0] + @":\boot.ini";

                FileAttributes fileAttrs = File.GetAttributes(pathBootIni);
                File.SetAttributes(pathBootIni, FileAttributes.Normal);

                // Remove the start menu entry
                int nLine = 0;
                bool bMatched = false;
                string[] asIni = File.ReadAllLines(pathBootIni);
                // This keeps the same length as the input, so each dropped line leaves a null slot
                // at the end of the array.
                string[] asNewIni = new string[asIni.Length];

                foreach (string iniLine in asIni)
                {
                    // Every line containing the name is dropped, which also removes duplicates
                    // left by earlier runs.
                    if (iniLine.IndexOf(mMenuName) == -1)
                    {
                        asNewIni[nLine++] = iniLine;
                        bMatched = true;
                    }
                }
                // Write the file back if any lines were kept
                if (bMatched)
                {
                    // The file is rewritten unless every line was dropped or the file was empty.
                    File.WriteAllLines(pathBootIni, asNewIni);
                }
                File.SetAttributes(pathBootIni, fileAttrs);

                // Once the start menu has been removed successfully, delete the temp config file so we're safe if the machine is abruptly terminated.
                BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("StartupBootMenuWinXP::RemoveStartMenu: Exception error=" + err.Message);
                bSuccess = false;
            }

            return bSuccess;
        }
    }
}
