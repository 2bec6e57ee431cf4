/*
 * Manages a backup boot entry in the Windows boot configuration by running the BcdEdit and bcdboot
 * command-line tools as hidden child processes and reading BcdEdit's text output. The entry is
 * found by searching that output for the menu description text and taking the braced GUID printed
 * before it. The create, check, remove and policy-toggle operations all depend on that lookup.
 * CreateStartMenu copies the default loader entry, points it at either a backup partition letter
 * or a VHD file, and records the entry id and device in BackupConfig so a later run can clean up.
 * RemoveStartMenu deletes the entry through the same lookup and clears those values, while
 * CreateVhdHostStartMenu rebuilds the boot files on the VHD's drive. Exceptions raised in the
 * method bodies are caught, logged and turned into a false return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using BackupUtilities;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using OperatingSystem = BackupUtilities.OperatingSystem;

namespace BackupServer
{
    /// <summary>
    /// Handler for BCD-based boot menus: entries are managed with BcdEdit commands against the boot
    /// store rather than by rewriting a boot.ini text file as StartupBootMenuWinXP does.
    /// </summary>
    class StartupBootMenuWin8 : StartupBootMenu
    {
        /// <summary>
        /// Description given to the copied entry and also the search key in BcdEdit output. Only
        /// its first occurrence in the listing is used, so text that also appears earlier, such as
        /// inside another entry's description, would select the wrong entry.
        /// </summary>
        private string mMenuName = string.Empty;
        /// <summary>
        /// Full path of the backup VHD file; empty selects partition mode, where the entry boots a
        /// drive letter instead. Code that slices it assumes the form E:\Dir\file.vhdx: [0] is the
        /// drive letter, Substring(2) drops "E:" and Substring(3) drops "E:\".
        /// </summary>
        private string mVhdPath = string.Empty;

        /// <summary>
        /// Create the boot menu handler for a given start menu string
        /// </summary>
        /// <param name="bootMenu"></param>
        public StartupBootMenuWin8(string bootMenu)
            : base(bootMenu)
        {
            // mVhdPath stays empty with this constructor, so CreateStartMenu uses partition mode.
            mMenuName = bootMenu;
        }

        /// <summary>
        /// Create the boot menu handler for a given start menu string
        /// </summary>
        /// <param name="bootMenu"></param>
        public StartupBootMenuWin8(string bootMenu, bool isGpt, string vhdPath)
            : base(bootMenu, isGpt, vhdPath)
        {
            mMenuName = bootMenu;
            mVhdPath = vhdPath;
            // mIsGpt selects the EFI or BIOS location of the BCD store and the firmware type
            // passed to bcdboot.
            mIsGpt = isGpt;
        }

        /// <summary>
        /// Get the GUID for the start menu entry
        /// </summary>
        /// <returns>GUID or empty string if the entry is not found</returns>
        private string GetStartMenuId()
        {
            // The legacy flag is discarded because these callers only need the id.
            bool bLegacy = false;
            return GetStartMenuId(ref bLegacy);
        }

        /// <summary>
        /// Get the count of how many menu items there are
        /// </summary>
        /// <returns>-1 if it can't be determined, otherwise the count</returns>
        private int GetMenuItemCount()
        {
            // -1 means BcdEdit could not be run or read, which callers can tell apart from a real
            // count of zero.
            int nMenus = -1;

            try
            {
                // BcdEdit with no arguments lists the boot manager and loader entries; standard
                // output is redirected so the listing can be read back as text.
                Process pBcdEdit = new Process();
                pBcdEdit.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pBcdEdit.StartInfo.FileName = "BcdEdit";
                pBcdEdit.StartInfo.UseShellExecute = false;
                pBcdEdit.StartInfo.CreateNoWindow = true;
                pBcdEdit.StartInfo.RedirectStandardOutput = true;
                using (Process run = Process.Start(pBcdEdit.StartInfo))
                {
                    using (StreamReader reader = run.StandardOutput)
                    {
                        // ReadToEnd blocks until BcdEdit closes its output, so the whole listing
                        // is present before it is searched.
                        string result = reader.ReadToEnd();
                        Console.Write(result);
                        // Counts literal occurrences of the loader heading, with Regex.Escape
                        // keeping the text from being read as a pattern. For example, a listing
                        // holding the normal entry plus the backup copy gives 2.
                        nMenus = Regex.Matches(result, Regex.Escape("Windows Boot Loader")).Count;
                    }
                }
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("GetMenuItemCount: Exception error=" + err.Message);
            }

            return nMenus;
        }

        /// <summary>
        /// Get the GUID for the start menu entry
        /// </summary>
        /// <returns>GUID or empty string if the entry is not found</returns>
        public string GetStartMenuId(ref bool legacyBootMenu)
        {
            // Stays empty when the name is not found or parsing throws, and callers treat empty as
            // "no entry".
            string menuId = string.Empty;
            try
            {
                Process pBcdEdit = new Process();
                pBcdEdit.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pBcdEdit.StartInfo.FileName = "BcdEdit";
                pBcdEdit.StartInfo.UseShellExecute = false;
                pBcdEdit.StartInfo.CreateNoWindow = true;
                pBcdEdit.StartInfo.RedirectStandardOutput = true;
                using (Process run = Process.Start(pBcdEdit.StartInfo))
                {
                    using (StreamReader reader = run.StandardOutput)
                    {
                        string result = reader.ReadToEnd();
                        Console.Write(result);
                        BackupServer.mServerLog.LogText("GetStartMenuId: Menu name=" + mMenuName);
                        // Relies on each entry's identifier being printed before its description,
                        // so the last '{' ahead of the match starts this entry's GUID. The 38
                        // characters cover the two braces and the 36-character GUID text. If no
                        // '{' precedes the match, LastIndexOf returns -1 and Substring throws, and
                        // the catch below leaves the result empty.
                        int pos = result.IndexOf(mMenuName);
                        // Find the first left hand string
                        if (pos != -1)
                        {
                            // Find the GUID immediately preceding
                            string firstPart = result.Substring(0, pos);
                            // Grab the 38 characters for the GUID
                            menuId = firstPart.Substring(firstPart.LastIndexOf('{'), 38);
                        }
                        // legacyBootMenu is written only when an entry was found; otherwise the
                        // caller's value is left as passed in.
                        if (menuId != string.Empty)
                        {
                            // Next, find whether we are in Legacy or Standard mode
                            legacyBootMenu = false;
                            // Searches the whole listing for the first bootmenupolicy text, not
                            // only the part belonging to the found entry.
                            int posbootmenupolicy = result.IndexOf("bootmenupolicy");
                            if (posbootmenupolicy != -1)
                            {
                                // Everything from that point to the end of the listing is checked
                                // with spaces removed, so "Legacy" anywhere after the first policy
                                // line sets the flag.
                                string lasttext = result.Substring(posbootmenupolicy).Replace(" ", string.Empty);
                                legacyBootMenu = lasttext.Contains("Legacy");
                            }
                            else
                            {
                                // With no policy text in the listing at all, the entry is reported
                                // as legacy.
                                legacyBootMenu = true;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("GetStartMenuId: Exception error=" + err.Message);
            }

            return menuId;
        }

        /// <summary>
        /// Check if the start menu exists
        /// </summary>
        /// <returns>'true' if the start menu was found, 'false' on error or if the menu wasn't added</returns>
        public override bool GetStartMenu(ref bool legacyBootMenu)
        {
            bool bStartMenu = false;

            try
            {
                // The shared lookup also fills legacyBootMenu for the caller.
                string sMenuId = GetStartMenuId(ref legacyBootMenu);
                // The config always mirrors the latest lookup, so a missing entry clears any id
                // stored earlier.
                if (sMenuId != string.Empty)
                {
                    BackupConfig.Instance.StartupBootMenuItemId = sMenuId;
                }
                else
                {
                    BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
                }

                // Accepts only a 38-character value framed by '{' and '}'. Anything else counts as
                // no menu, even though it was already stored in the config above.
                if (sMenuId != string.Empty && sMenuId.Length == 38 && sMenuId[0] == '{' && sMenuId[37] == '}')
                {
                    bStartMenu = true;
                }
                else
                {
                    bStartMenu = false;
                }
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("RemoveStartMenu: Exception error=" + err.Message);
                bStartMenu = false;
            }

            return bStartMenu;
        }

        /// <summary>
        /// Create the start menu - duplicate the original Windows Boot Loader, set the 'device' and 'osdevice' entries to the backup system
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// On a pre-VHD backup there will be no root path and all entries will fire. On a Legacy boot the 'Earlier Windows boot loader' will always take
        ///  preference and display, whereas on a UEFI boot the backup entry always takes preference.
        /// On a VHD backup and we will have a root path, so the Legacy mode entry will fire always only on a Legacy boot, and the VHD entry will fire
        ///  only on a UEFI boot.
        /// </remarks>
        public override bool CreateStartMenu()
        {
            // Starts true and is cleared by any failure, including the VHD list update that runs
            // after the main try block.
            bool bSuccess = true;

            try
            {
                // Delete any pre-existing start menu. This can arise if Windows was shut down while on the backup boot menu
                RemoveStartMenu(false);

                // ':' is a sentinel that cannot pass the C–Z test, so if the drive lookup leaves
                // it unchanged the method falls into the error branch unless a VHD path is set.
                char bdrive = ':';
                GetBackupWindowsDrive(ref bdrive);

                // Either a backup drive letter or a VHD path is enough to proceed; in VHD mode the
                // drive letter is not used in the commands.
                if ((bdrive >= 'C' && bdrive <= 'Z') || mVhdPath != string.Empty)
                {
                    // /copy duplicates the current default loader entry and gives the copy the
                    // menu name as its description. The new id is not read from this command's
                    // output but looked up afterwards by that description.
                    Process pCreate = new Process
                    {
                        StartInfo =
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            FileName = "BcdEdit",
                            Arguments = "/copy {default} /d \"" + mMenuName + "\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    pCreate.Start();
                    // Each BcdEdit call is waited on so the store changes happen in this order.
                    pCreate.WaitForExit();

                    Process pTimeout = new Process();
                    pTimeout.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pTimeout.StartInfo.FileName = "BcdEdit";
                    // A 15-second boot manager timeout and a forced menu display give the user
                    // time to choose the backup entry at startup.
                    pTimeout.StartInfo.Arguments = "/set {bootmgr} timeout 15";
                    pTimeout.StartInfo.UseShellExecute = false;
                    pTimeout.StartInfo.CreateNoWindow = true;
                    pTimeout.Start();
                    pTimeout.WaitForExit();
                    BackupServer.mServerLog.LogText("CreateStartMenu: timeout command=" + pTimeout.StartInfo.Arguments);

                    Process pDisplay = new Process();
                    pDisplay.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pDisplay.StartInfo.FileName = "BcdEdit";
                    pDisplay.StartInfo.Arguments = "/set {bootmgr} displaybootmenu yes";
                    pDisplay.StartInfo.UseShellExecute = false;
                    pDisplay.StartInfo.CreateNoWindow = true;
                    pDisplay.Start();
                    pDisplay.WaitForExit();
                    BackupServer.mServerLog.LogText("CreateStartMenu: display command=" + pDisplay.StartInfo.Arguments);

                    // This lookup has to come after the copy, since it finds the new entry by its
                    // description.
                    string sMenuId = GetStartMenuId();
                    if (sMenuId == string.Empty)
                        throw new InvalidOperationException("Start menu entry not found");

                    Process pDevice = new Process();
                    pDevice.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pDevice.StartInfo.FileName = "BcdEdit";
                    // Check we're running this call from a local instance, rather than a VHD boot instance
                    pDevice.StartInfo.Arguments = mVhdPath == string.Empty ? "/set " + sMenuId + " device partition=" + bdrive + ":" : "/set " + sMenuId + " device vhd=[locate]"+mVhdPath.Substring(2);
                    pDevice.StartInfo.UseShellExecute = false;
                    pDevice.StartInfo.CreateNoWindow = true;
                    pDevice.Start();
                    pDevice.WaitForExit();
                    BackupServer.mServerLog.LogText("CreateStartMenu: 'device' command=" + pDevice.StartInfo.Arguments);

                    Process pOsdevice = new Process();
                    pOsdevice.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pOsdevice.StartInfo.FileName = "BcdEdit";
                    // osdevice gets the same target as device, so the loader and the OS volume
                    // point to the same place.
                    pOsdevice.StartInfo.Arguments = mVhdPath == string.Empty ? "/set " + sMenuId + " osdevice partition=" + bdrive + ":" : "/set " + sMenuId + " osdevice vhd=[locate]" + mVhdPath.Substring(2);
                    pOsdevice.StartInfo.UseShellExecute = false;
                    pOsdevice.StartInfo.CreateNoWindow = true;
                    BackupServer.mServerLog.LogText("CreateStartMenu: 'osdevice' command=" + pOsdevice.StartInfo.Arguments);
                    pOsdevice.Start();
                    pOsdevice.WaitForExit();

                    // Boot into a backup VHD
                    if (mVhdPath != string.Empty)
                    {
                        Process pHostDevice = new Process();
                        pHostDevice.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pHostDevice.StartInfo.FileName = "BcdEdit";
                        // Also edits {default} inside the BCD store on the VHD's drive:
                        // EFI\Microsoft\Boot\BCD when mIsGpt is set, otherwise Boot\BCD. For GPT
                        // with "E:\Images\sys.vhdx" this builds "/store E:\EFI\Microsoft\Boot\BCD
                        // /set {default} device vhd=[E:]\Images\sys.vhdx".
                        pHostDevice.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? @":\EFI\Microsoft\Boot\BCD" : @":\Boot\BCD") + " /set {default} device vhd=[" + mVhdPath[0] + @":]\" + mVhdPath.Substring(3);
                        pHostDevice.StartInfo.UseShellExecute = false;
                        pHostDevice.StartInfo.CreateNoWindow = true;
                        pHostDevice.Start();
                        pHostDevice.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host device' command=" + pHostDevice.StartInfo.Arguments);

                        Process pHostOsdevice = new Process();
                        pHostOsdevice.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pHostOsdevice.StartInfo.FileName = "BcdEdit";
                        pHostOsdevice.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? @":\EFI\Microsoft\Boot\BCD" : @":\Boot\BCD") + " /set {default} osdevice vhd=[" + mVhdPath[0] + @":]\" + mVhdPath.Substring(3);
                        pHostOsdevice.StartInfo.UseShellExecute = false;
                        pHostOsdevice.StartInfo.CreateNoWindow = true;
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host osdevice' command=" + pHostOsdevice.StartInfo.Arguments);
                        pHostOsdevice.Start();
                        pHostOsdevice.WaitForExit();
                    }

                    // Once the start menu has been created successfully, save off the menu Id so we can remove gracefully if the backup is aborted
                    BackupConfig.Instance.StartupBootMenuItemId = sMenuId;
                    // Reached only if no step above threw. It records what the entry boots: the
                    // destination signature from a new DeviceList in partition mode, or the VHD
                    // path itself.
                    DeviceList m_devList = null;
                    m_devList = new DeviceList(false, true, BackupServer.mServerLog);
                    BackupConfig.Instance.StartupBootMenuDevice = mVhdPath == string.Empty ? m_devList.mDstSignature : mVhdPath;
                }
                else
                {
                    BackupServer.mServerLog.LogError("CreateStartMenu: Unable to locate Windows drive on backup device");
                    bSuccess = false;
                }
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("CreateStartMenu: Exception error=" + err.Message);
                bSuccess = false;
            }

            // Runs even when the try block failed, so a VHD path is added to the bootable list
            // whenever one is set; a failure here also makes the result false.
            if (mVhdPath != string.Empty)
            {
                // Write the VHD path to the bootable VHD list
                try
                {
                    VhdList vhdList = new VhdList(Logging.GetVhdListPath(), false, BackupServer.mServerLog);
                    vhdList.UpdateBootableVhdPath(mVhdPath);
                }
                catch (Exception err)
                {
                    BackupServer.mServerLog.LogError("CreateStartMenu: Update VHD list exception error=" + err.Message);
                    bSuccess = false;
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Create start the menu on the host VHD
        /// </summary>
        /// <returns></returns>
        public override bool CreateVhdHostStartMenu(bool updateBcd)
        {
            // Requires a VHD path: when mVhdPath is empty, mVhdPath[0] throws and the outer catch
            // turns that into false.
            bool bSuccess = true;

            try
            {
                // Removes the existing EFI or Boot folder on the VHD's drive, recursively, so
                // bcdboot starts from a fresh set of boot files.
                string VhdBcdPath = mVhdPath[0] + (mIsGpt ? @":\EFI" : @":\Boot");
                if (Alphaleonis.Win32.Filesystem.Directory.Exists(VhdBcdPath))
                {
                    Alphaleonis.Win32.Filesystem.Directory.Delete(VhdBcdPath, true);
                }

                string bootWindows = BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder();

                Process pBcdBoot = new Process();
                pBcdBoot.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pBcdBoot.StartInfo.FileName = "bcdboot";
                // bcdboot copies boot files from the running Windows folder to the VHD path's
                // drive letter, in UEFI or BIOS layout to match mIsGpt. For example, with
                // C:\Windows and E:\Images\sys.vhdx on GPT, the arguments are "C:\Windows /s E: /f
                // UEFI".
                pBcdBoot.StartInfo.Arguments = bootWindows + " /s " + mVhdPath[0] + ": /f " + (mIsGpt ? "UEFI" : "BIOS");
                pBcdBoot.StartInfo.UseShellExecute = false;
                pBcdBoot.StartInfo.CreateNoWindow = true;
                BackupServer.mServerLog.LogText("CreateStartMenu: 'bcdboot' command=" + pBcdBoot.StartInfo.Arguments);
                pBcdBoot.Start();
                pBcdBoot.WaitForExit();

                // Without updateBcd only the boot files are rebuilt, and the store edits and the
                // VHD list update are skipped.
                if (updateBcd)
                {
                    try
                    {
                        // Each BcdEdit call runs on its own thread that is joined at once, so the
                        // five store edits still run one after another in this order.
                        Thread th1 = new Thread(() =>
                        {
                            Process pTimeout = new Process();
                            pTimeout.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            pTimeout.StartInfo.FileName = "BcdEdit";
                            // Uses the same store path rule as CreateStartMenu: the VHD path's
                            // drive letter plus the EFI or BIOS BCD location.
                            pTimeout.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? @":\EFI\Microsoft\Boot\BCD" : @":\Boot\BCD") + " /set {bootmgr} timeout 15";
                            pTimeout.StartInfo.UseShellExecute = false;
                            pTimeout.StartInfo.CreateNoWindow = true;
                            pTimeout.Start();
                            pTimeout.WaitForExit();
                            BackupServer.mServerLog.LogText("CreateStartMenu: timeout command=" + pTimeout.StartInfo.Arguments);
                        });
                        th1.Start();
                        th1.Join();
                    }
                    catch (Exception err)
                    {
                        BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Update VHD host timeout=" + err.Message);
                        bSuccess = false;
                    }

                    try
                    {
                        Thread th2 = new Thread(() =>
                        {
                            Process pDisplay = new Process();
                            pDisplay.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            pDisplay.StartInfo.FileName = "BcdEdit";
                            pDisplay.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? @":\EFI\Microsoft\Boot\BCD" : @":\Boot\BCD") + " /set {bootmgr} displaybootmenu yes";
                            pDisplay.StartInfo.UseShellExecute = false;
                            pDisplay.StartInfo.CreateNoWindow = true;
                            pDisplay.Start();
                            pDisplay.WaitForExit();
                            BackupServer.mServerLog.LogText("CreateStartMenu: display command=" + pDisplay.StartInfo.Arguments);
                        });
                        th2.Start();
                        th2.Join();
                    }
                    catch (Exception err)
                    {
                        BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Update VHD host display entry=" + err.Message);
                        bSuccess = false;
                    }

                    Thread th3 = new Thread(() =>
                    {
                        Process pHostDevice = new Process();
                        pHostDevice.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pHostDevice.StartInfo.FileName = "BcdEdit";
                        // Points the default entry in that store at the VHD file, using the drive
                        // letter in brackets followed by the path after its first three
                        // characters.
                        pHostDevice.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? @":\EFI\Microsoft\Boot\BCD" : @":\Boot\BCD") + " /set {default} device vhd=[" + mVhdPath[0] + @":]\\" + mVhdPath.Substring(3);
                        pHostDevice.StartInfo.UseShellExecute = false;
                        pHostDevice.StartInfo.CreateNoWindow = true;
                        pHostDevice.Start();
                        pHostDevice.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host device' command=" + pHostDevice.StartInfo.Arguments);
                    });
                    th3.Start();
                    th3.Join();

                    Thread th4 = new Thread(() =>
                    {
                        Process pHostOsdevice = new Process();
                        pHostOsdevice.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pHostOsdevice.StartInfo.FileName = "BcdEdit";
                        pHostOsdevice.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? @":\EFI\Microsoft\Boot\BCD" : @":\Boot\BCD") + " /set {default} osdevice vhd=[" + mVhdPath[0] + @":]\\" + mVhdPath.Substring(3);
                        pHostOsdevice.StartInfo.UseShellExecute = false;
                        pHostOsdevice.StartInfo.CreateNoWindow = true;
                        pHostOsdevice.Start();
                        pHostOsdevice.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host osdevice' command=" + pHostOsdevice.StartInfo.Arguments);
                    });
                    th4.Start();
                    th4.Join();

                    Thread th5 = new Thread(() =>
                    {
                        Process pSetDefault = new Process();
                        pSetDefault.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pSetDefault.StartInfo.FileName = "BcdEdit";
                        // Sets the description of the default entry in that store to the menu
                        // name.
                        pSetDefault.StartInfo.Arguments = "/store " + mVhdPath[0] + (mIsGpt ? @":\EFI\Microsoft\Boot\BCD" : @":\Boot\BCD") + " /set {default} description \"" + mMenuName + "\"";
                        pSetDefault.StartInfo.UseShellExecute = false;
                        pSetDefault.StartInfo.CreateNoWindow = true;
                        pSetDefault.Start();
                        pSetDefault.WaitForExit();
                        BackupServer.mServerLog.LogText("CreateStartMenu: 'host osdevice' command=" + pSetDefault.StartInfo.Arguments);
                    });
                    th5.Start();
                    th5.Join();

                    // Write the VHD path to the bootable VHD list
                    try
                    {
                        // Only recorded when updateBcd is set; a failure here is logged and clears
                        // the result.
                        VhdList vhdList = new VhdList(Logging.GetVhdListPath(), false, BackupServer.mServerLog);
                        vhdList.UpdateBootableVhdPath(mVhdPath);
                    }
                    catch (Exception err)
                    {
                        BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Update VHD list exception error=" + err.Message);
                        bSuccess = false;
                    }
                }
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("CreateVhdHostStartMenu: Exception error=" + err.Message);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Remove the start menu
        /// </summary>
        /// <returns></returns>
        public override bool RemoveStartMenu(bool resetTimeout)
        {
            bool bSuccess = true;

            try
            {
                // Finds the entry by its description. With no entry, the method returns false, a
                // result CreateStartMenu ignores when it clears old entries before creating one.
                string sMenuId = GetStartMenuId();
                // Check for whether we need to remove the entry
                if (sMenuId != string.Empty && sMenuId.Length == 38 && sMenuId[0] == '{' && sMenuId[37] == '}')
                {
                    Process pDelete = new Process();
                    pDelete.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pDelete.StartInfo.FileName = "BcdEdit";
                    // Deletes the entry by its GUID; the same 38-character format check as
                    // GetStartMenu guards this command.
                    pDelete.StartInfo.Arguments = "/delete " + sMenuId;
                    pDelete.StartInfo.UseShellExecute = false;
                    pDelete.StartInfo.CreateNoWindow = true;
                    pDelete.Start();
                    pDelete.WaitForExit();

                    // Counts loader entries after the deletion. A count of 1 means only one loader
                    // remains, so the timeout is set to 0. If another loader is still present, or
                    // counting fails and gives -1, the timeout is left as it is.
                    if (resetTimeout && GetMenuItemCount() == 1)
                    {
                        // Remove the timeout - this appears to disable the menu in Windows 8
                        Process pRemoveTimeout = new Process();
                        pRemoveTimeout.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        pRemoveTimeout.StartInfo.FileName = "BcdEdit";
                        pRemoveTimeout.StartInfo.Arguments = "/timeout 0";
                        pRemoveTimeout.StartInfo.UseShellExecute = false;
                        pRemoveTimeout.StartInfo.CreateNoWindow = true;
                        pRemoveTimeout.Start();
                        pRemoveTimeout.WaitForExit();
                    }

                    // Once the start menu has been removed successfully, delete the temp config file so we're safe if the
                    // machine is abruptly terminated.
                    BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
                    BackupConfig.Instance.StartupBootMenuDevice = string.Empty;
                }
                else
                {
                    // No valid entry was found, so nothing was deleted and the config values stay
                    // as they were.
                    bSuccess = false;
                }
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("RemoveStartMenu: Exception error=" + err.Message);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Toggle the menu display between Standard & Legacy
        /// NOTE: This function must be called *after* CreateStartMenu to create the start menu entry
        /// </summary>
        /// <param name="legacy"></param>
        /// <returns></returns>
        public override bool ToggleLegacyMenuDisplay(bool legacy)
        {
            // Starts false and becomes true only when the policy read back matches the requested
            // one.
            bool bSuccess = false;

            try
            {
                Process pRemoveLegacy = new Process
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "BcdEdit"
                    }
                };
                // This first call names no entry, so BcdEdit applies it to the entry it uses when
                // no identifier is given, not to the backup entry.
                pRemoveLegacy.StartInfo.Arguments = legacy ? "/set  bootmenupolicy legacy" : "/set  bootmenupolicy standard";
                pRemoveLegacy.StartInfo.UseShellExecute = false;
                pRemoveLegacy.StartInfo.CreateNoWindow = true;
                pRemoveLegacy.Start();
                pRemoveLegacy.WaitForExit();

                // The backup entry is looked up after that change and then given the same policy.
                // If the entry is missing, the id is empty and the second command also names no
                // entry.
                string sMenuId = GetStartMenuId();

                Process pAddLegacy = new Process
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "BcdEdit"
                    }
                };
                pAddLegacy.StartInfo.Arguments = legacy ? "/set " + sMenuId + " bootmenupolicy legacy" : "/set " + sMenuId + " bootmenupolicy standard";
                pAddLegacy.StartInfo.UseShellExecute = false;
                pAddLegacy.StartInfo.CreateNoWindow = true;
                pAddLegacy.Start();
                pAddLegacy.WaitForExit();

                // Check if the display menu is correctly set
                bool bLegacy = false;
                // Reads the policy back through the same parsing, so the result reflects the first
                // bootmenupolicy text in the listing. If no entry is found, bLegacy stays false,
                // so only a request for standard can report success.
                GetStartMenuId(ref bLegacy);
                if (bLegacy == legacy)
                    bSuccess = true;
            }
            catch (Exception err)
            {
                BackupServer.mServerLog.LogError("ToggleLegacyMenuDisplay: Exception error=" + err.Message);
                bSuccess = false;
            }

            return bSuccess;
        }
    }
}
