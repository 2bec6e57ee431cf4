using System;
using System.ServiceProcess;
using System.Windows.Forms;

using BackupUtilities;
using BackupEngine;

namespace BackupServer
{
    /// <summary>
    /// Dispatches to StartupBootMenuWinXP on XP and to StartupBootMenuWin8 otherwise. A non-empty
    /// VHD path selects the VHD variants.
    /// </summary>
    class StartupBootMenu
    {
        // boot menu data members
        string mMenuName = string.Empty;
        public bool mIsGpt;
        string mVhdPath = string.Empty;

        public StartupBootMenu(string menuName)
        {
            mMenuName = menuName;
        }
        public StartupBootMenu(bool isGpt, string vhdPath)
        {
            mVhdPath = vhdPath;
            mIsGpt = isGpt;
        }
        public StartupBootMenu(string menuName, bool isGpt, string vhdPath)
        {
            mMenuName = menuName;
            mVhdPath = vhdPath;
            mIsGpt = isGpt;
        }

        /// <summary>
        /// Maps the Windows drive letter on the source disk to the letter in the same position on
        /// the backup disk. Returns false, with log entries, on any failure.
        /// </summary>
        public virtual bool GetBackupWindowsDrive(ref char backupWinDrive)
        {
            bool status = false;

            // this may fail if there is no backup on this disk
            try
            {
                DeviceList deviceList = null;

                // create device list to retrieve source signature
                deviceList = new DeviceList(true, true, BackupServer.mServerLog);

                // if no backup device was assigned
                if (deviceList.mBackupDevice == null)
                {
                    // get the guid for the job
                    Guid guid = mVhdPath == string.Empty ? BackupConfig.Instance.mSysJobGuid : BackupConfig.Instance.mSysVhdJobGuid;
                    // setup to look up the backup device signature from the job
                    deviceList.mDstSignature = mVhdPath == string.Empty ? BackupConfig.Instance[guid].targetSigniture : deviceList.mVhdDevice.deviceSignature;
                    // Even after the signature is looked up from the job (system job when mVhdPath
                    // is empty, otherwise the VHD job), mBackupDevice stays null, so the result is
                    // false.
                    BackupServer.mServerLog.LogText("chkCreateBootMenu: No backup device... lookup from job list=" + deviceList.mDstSignature);
                }

                // get the index into the driveltter string that contains the source drive
                int driveIndex = deviceList.mSourceDevice.driveLetters.ToUpper().IndexOf(Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToUpper()[0]);

                // Example: source driveLetters "CD", backup "GH", Windows on C gives index 0, so
                // the result is 'G'. Both strings must line up position by position.
                if (driveIndex != -1)
                {
                    if (deviceList.mBackupDevice != null)
                    {
                        //  get the backup children name for the windows drive
                        backupWinDrive = deviceList.mBackupDevice.driveLetters.ToUpper()[driveIndex];
                        BackupServer.mServerLog.LogText("GetBackupWindowsDrive: Backup drive=" + backupWinDrive + ":");
                        status = true;
                    }
                    else
                    {
                        BackupServer.mServerLog.LogError("GetBackupWindowsDrive: Backup device not found");
                    }
                }
                // log on error
                if (!status)
                {
                    BackupServer.mServerLog.LogError("GetBackupWindowsDrive: Failed to retrieve backup windows drive");
                }
            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogError("GetBackupWindowsDrive: Exception error=" + e.Message);
            }
            return status;
        }
        
        // see if we already have a boot menu item
        public virtual bool GetStartMenu()
        {
            // check the OS... win xp or win anything else in the future
            return ( new StartupBootMenuWinXP(mMenuName).GetStartMenu());
        }
        // see if we already have a boot menu item
        public virtual bool GetStartMenu(ref bool legacyBootMenu)
        {
            // check the OS... win xp or win anything else in the future
            return (new StartupBootMenuWin8(mMenuName).GetStartMenu(ref legacyBootMenu));
        }

        /// <summary>
        /// On XP the VHD path is ignored.
        /// </summary>
        public virtual bool CreateStartMenu()
        {
            // check the OS... win xp or win anything else in the future
            if (OSVersionInfo.IsWinXp32or64)
            {
                return (new StartupBootMenuWinXP(mMenuName).CreateStartMenu());
            }


            if (mVhdPath != string.Empty)
            {
                return (new StartupBootMenuWin8(mMenuName, mIsGpt, mVhdPath).CreateStartMenu());
            }

            return (new StartupBootMenuWin8(mMenuName).CreateStartMenu());
        }

        public virtual bool CreateVhdHostStartMenu(bool updateBcd)
        {
            // check the OS... win xp or win anything else in the future
            if (OSVersionInfo.IsWinXp32or64)
                return false;

                // Always false on XP.
                return (new StartupBootMenuWin8(mMenuName, mIsGpt, mVhdPath).CreateVhdHostStartMenu(updateBcd));
        }

        public virtual bool RemoveStartMenu(bool removeFromBackupDrive)
        {
            bool status = false;

            // remove the start menu
            if (OSVersionInfo.IsWinXp32or64)
                status = (new StartupBootMenuWinXP(mMenuName).RemoveStartMenu(removeFromBackupDrive));
            else
                status = (new StartupBootMenuWin8(mMenuName).RemoveStartMenu(removeFromBackupDrive));

            // cache the value
            if (status)
            {
                // The cached menu item id is cleared only when removal succeeded.
                BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
            }

            return (status);
        }

        public virtual bool ToggleLegacyMenuDisplay(bool legacy)
        {
            // check the OS... win xp or win anything else in the future
            if (OSVersionInfo.IsWinXp32or64)
                return false;

                return (new StartupBootMenuWin8(mMenuName).ToggleLegacyMenuDisplay(legacy));
        }
    }
}
