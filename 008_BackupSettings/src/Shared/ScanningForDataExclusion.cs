/*
 * Works out how much data on the source disk would have to be left out for a backup to fit on the
 * target device, and builds a table of folder sizes that the exclusion choices are made from. Inst
 * creates the one shared instance and fills the special folder list. CreateScanningDictionary then
 * takes target capacity, source used space and temp folder sizes on the UI thread. On its first
 * run it also writes the exclusion XML file, reads it back into mExludedPaths and walks every
 * source drive to fill mFolderBuckets, then sets mLock. The exclusions must be loaded before the
 * walk, because RecurseSourceDrive matches each path against mExludedPaths as it goes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using BackupUtilities;
using BackupUtilities.Shared;
using BackupSettings.Dialogs;
using System.Windows.Threading;
using BackupSettings.DataAccess;
using Alphaleonis.Win32.Filesystem;
using FileAttributes = System.IO.FileAttributes;

namespace BackupSettings.Shared
{
    /// <summary>
    /// Keeps all scan results in public fields that callers read directly; instances are meant to
    /// come from Inst, which sets up logging and the special folder list.
    /// </summary>
    class ScanningForDataExclusion
    {
        /// <summary>
        /// With a trailing backslash, LIBRARY_ICON and DRIVES_ICON are the keys of the two summary
        /// buckets in mFolderBuckets: IterateSourceDrives adds them and
        /// GetSizeOfDataAvailableToExclude reads them. Inst can replace DRIVES_ICON, so the key is
        /// only settled after Inst has run.
        /// </summary>
        public string LIBRARY_ICON = (GetSpecialFolderPath.GetWindowsFolder() + "\\explorer.exe").ToUpper();
        public string DRIVES_ICON = (GetSpecialFolderPath.GetSystemFolder() + "\\AdapterTroubleshooter.exe").ToUpper();

        // Dictionary to hold user excluded drives, folders and/or files
        public IDictionary mExludedPaths = new Dictionary<string, bool>();
        /// <summary>
        /// Keys are upper-case folder paths as passed to RecurseSourceDrive (for example
        /// "C:\USERS\"), plus the two summary keys; each value holds the byte total under that
        /// folder. The table is filled only while it is empty.
        /// </summary>
        public IDictionary mFolderBuckets = new Dictionary<string, DictFolderBucket>();
        /// <summary>
        /// Maps a drive letter to the summed capacity of the VHD backups stored on it;
        /// GetSourceDataTotal rebuilds it and GetDriveSizeAdjustment subtracts it from the drive's
        /// used space.
        /// </summary>
        public IDictionary mVhdExclusions = new Dictionary<char, ulong>();
        /// <summary>
        /// Starts unsignaled and is set at the end of CreateScanningDictionary; an AutoResetEvent
        /// lets one waiting thread through per Set and then resets.
        /// </summary>
        public AutoResetEvent mLock = new AutoResetEvent(false);

        // Construct an Inst
        static ScanningForDataExclusion mInst;
        /// <summary>
        /// Creates the instance on first access and does the one-time setup; later accesses return
        /// the same object.
        /// </summary>
        public static ScanningForDataExclusion Inst
        {
            get
            {
                if (mInst == null)
                {
                    // Backup privileges are requested before any scan, so later file and folder
                    // enumeration runs with them.
                    BackupUtil.SetProcessBackupPrivileges();

                    mInst = new ScanningForDataExclusion();
                    // mLog is assigned here rather than in the constructor, so
                    // LoadFolderExclusions and RecurseSourceDrive only have a log when the
                    // instance came through Inst.
                    mInst.mLog = new Logging(Logging.LogFile.Hdd);
                    // Changing DRIVES_ICON here also changes the key that IterateSourceDrives and
                    // GetSizeOfDataAvailableToExclude use for the drives bucket.
                    if (OSVersionInfo.IsWinXp32or64)
                    {
                        mInst.DRIVES_ICON = (GetSpecialFolderPath.GetSystemFolder() + "\\compmgmt.msc").ToUpper();
                    }
                    else if (OSVersionInfo.IsWin8)
                    {
                        mInst.DRIVES_ICON = (GetSpecialFolderPath.GetSystemFolder() + "\\MSchedExe.exe").ToUpper();
                    }

                    string text = string.Empty;

                    if (MainWindow.mBackupConfig.ConfigWinPE && !GetSpecialFolderPath.mIsWinPeXp.HasValue)
                    {
                        text = GetSpecialFolderPath.GetProfileFolder();
                    }
                    var strCur = GetSpecialFolderPath.GetWindowsFolder()[0];

                    string text2 = string.Empty;

                    try
                    {
                        // Any exception is logged and the folders added before it stay in the
                        // list; the list is walked later by IterateSourceDrives.
                        foreach (var mediaInfo in new BackupUtilities.MediaFolders().GetMediaFolders(MainWindow.mAppLog))
                        {
                            // The folder's Name becomes the display name, and IterateSourceDrives
                            // compares it with "Downloads".
                            mInst.mSpecialFolderList.Add(new DirInfoSpecial(new DirectoryInfo(mediaInfo.mDirInfo.FullName), mediaInfo.mDirInfo.Name));
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogText("ScanningForDataExclusion.Inst: MediaFolders exception error=" + ex.Message);
                    }
                }
                return mInst;
            }
        }

        /// <summary>
        /// RecurseSourceDrive reports the current path through mUpdateScanningPathCallback on every
        /// 50th directory it enters.
        /// </summary>
        private const int UPDATE_FREQUENCY = 50;
        /// <summary>
        /// Counts directories since the last path report; GetSize and the per-drive loop in
        /// IterateSourceDrives reset it before a walk.
        /// </summary>
        private int mUpdateCounter;
        /// <summary>
        /// Files that carry this attribute bit are skipped by RecurseSourceDrive, just like reparse
        /// points.
        /// </summary>
        private int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;
        /// <summary>
        /// Returned by GetWindowsFolder for VHD sources whenever it is not empty.
        /// </summary>
        private string vhdWindowsFolder = string.Empty;

        public const ulong OVERHEAD_DISK = 1073741824;     // 1GB, provides room for shadow copy service

        /// <summary>
        /// Called with false while sizes are still being gathered and with true once
        /// GetTempFolderSizes has its total.
        /// </summary>
        public delegate void DisplayTempFolderTotalDelegate(bool done);
        public DisplayTempFolderTotalDelegate mDisplayTempFolderCallback;
        public BackupSettings.Dialogs.ScanningLauncher.UpdateScanningPathDelegate mUpdateScanningPathCallback;

        /// <summary>
        /// RecurseSourceDrive adds to mFileTotal, mFolderTotal and mByteTotal on every walk,
        /// including the temp folder walks started by GetSize.
        /// </summary>
        public uint mFileTotal = 0;
        public uint mFolderTotal = 0;
        public UInt64 mByteTotal = 0;
        public UInt64 mDownloadSize = 0;
        public UInt64 mSourceDataTotal = 0;
        public UInt64 mTargetCapacity = 0;
        /// <summary>
        /// Bytes by which the source data exceeds the target capacity, clamped at zero; set by
        /// CreateScanningDictionary.
        /// </summary>
        public UInt64 mExclusionTotal = 0;
        /// <summary>
        /// Any non-zero value makes AreFoldersExcluded true.
        /// </summary>
        public UInt64 mSelectedTotal = 0;
        public UInt64 mTempFolderTotal = 0;
        public UInt64 mRecycleBinTotal = 0;
        public UInt64 mTrailingMaintSize = 0;

        private Logging mLog;

        /// <summary>
        /// Adds up the two summary buckets, the boot drive's recycle bin, the temp folder total and
        /// mTrailingMaintSize. Each part is logged, and a bucket that cannot be read counts as
        /// zero.
        /// </summary>
        public ulong GetSizeOfDataAvailableToExclude()
        {
            UInt64 libSize = 0;
            UInt64 driveSize = 0;
            UInt64 recyleBinSize = 0;

            try
            {
                // A Dictionary used through the non-generic IDictionary indexer returns null for a
                // missing key. The null Size access then throws, the catch logs it and libSize
                // stays 0; this is the case before IterateSourceDrives has run.
                libSize = (mFolderBuckets[LIBRARY_ICON + "\\"] as DictFolderBucket).Size;
                MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Library size available for exclusion=".PadRight(70) + libSize.ToString("#,#").PadLeft(18));
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("GetSizeOfDataAvailableToExclude: Get Library size exception=" + ex.Message);
            }

            try
            {
                driveSize = (mFolderBuckets[DRIVES_ICON + "\\"] as DictFolderBucket).Size;
                MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Drive size available for exclusion=".PadRight(70) + driveSize.ToString("#,#").PadLeft(18));
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("GetSizeOfDataAvailableToExclude: Get source drive sizes exception=" + ex.Message);
            }

            // The recycle bin query for the boot drive uses a separate native wrapper for 64-bit
            // and 32-bit processes.
            if (Logging.GetPlatform() == Logging.Platform.WIN64)
            {
                recyleBinSize = NativeMethods.InvokeSHQueryRecycleBin64(CtrlReduceTransfer.mBootDrive);
            }
            else
            {
                recyleBinSize = NativeMethods.InvokeSHQueryRecycleBin32(CtrlReduceTransfer.mBootDrive);
            }
            MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Recycle bin size=".PadRight(70) + recyleBinSize.ToString("#,#").PadLeft(18));
            MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Temporary folders size=".PadRight(70) + mTempFolderTotal.ToString("#,#").PadLeft(18));
            MainWindow.mAppLog.LogText("GetSizeOfDataAvailableToExclude: Trailing maint part size=".PadRight(70) + mTrailingMaintSize.ToString("#,#").PadLeft(18));
            // Example: library 20 GB, drives 100 GB, recycle bin 1 GB, temp 3 GB and trailing 0
            // return 124 GB. The sum is not limited to mExclusionTotal.
            return libSize + driveSize + recyleBinSize + mTempFolderTotal + mTrailingMaintSize;
        }

        public bool AreFoldersExcluded
        {
            get
            {
                // True when the user has selected something or when any drive holds VHD backups
                // counted by GetSourceDataTotal.
                return mSelectedTotal != 0 || mVhdExclusions.Count != 0;
            }
        }

        public IList<DirInfoSpecial> mSpecialFolderList = new List<DirInfoSpecial>();
        public IList<DirInfoSpecial> GetSpecialFolderList()
        {
            // ToList returns a new list, so callers can change the returned list without touching
            // mSpecialFolderList; the DirInfoSpecial objects themselves are shared.
            return mSpecialFolderList.ToList<DirInfoSpecial>();
        }

        /// <summary>
        /// Fixed 16-byte layout: Size at offset 0 and SizeSelected at offset 8, with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 16)]
        public class DictFolderBucket
        {
            [FieldOffset(0)]
            public UInt64 Size;
            [FieldOffset(8)]
            public UInt64 SizeSelected;
        }
        /// <summary>
        /// Pairs a special folder with the name used for it, taken from the media folder entry in
        /// Inst.
        /// </summary>
        public class DirInfoSpecial
        {
            // Data members
            public DirectoryInfo mDirInfo;
            public string mDisplayName = string.Empty;

            public DirInfoSpecial(DirectoryInfo dirInfo, string displayName)
            {
                mDirInfo = dirInfo;
                mDisplayName = displayName;
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the UI-thread block has finished, so mTargetCapacity,
        /// mSourceDataTotal and mTempFolderTotal are set before the exclusion total is worked out.
        /// The XML, exclusion and bucket steps then run on the calling thread. Any exception skips
        /// the rest, including mLock.Set.
        /// </summary>
        public void CreateScanningDictionary()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                    new ThreadStart(delegate
                    {
                        // Application.MainWindow can only be read on the UI thread, which is why
                        // this block runs through the dispatcher.
                        MainWindow pgMain = Application.Current.MainWindow as MainWindow;
                        PartitionList plTarget = new PartitionList(pgMain.mDevice.DeviceSignature, mLog);
                        // The device capacity is scaled by 512 so it can be compared with the byte
                        // totals from GetSourceDataTotal.
                        mTargetCapacity = GetTargetCapacity(pgMain.mDevice.DeviceCapacity * 512, plTarget);
                        MainWindow.mAppLog.LogText("CreateScanningDictionary: Target capacity =".PadRight(58) + mTargetCapacity.ToString("#,#").PadLeft(18));

                        PartitionList plSource = new PartitionList(pgMain.devices.mSourceDevicePtr.DeviceSignature, mLog);
                        // On the first call mFolderBuckets is still empty, so data drives are
                        // measured by their DriveInfo used space; later calls use the bucket sizes
                        // from the walk.
                        mSourceDataTotal = GetSourceDataTotal(plSource);

                        // Temp folders are measured only while their total is zero. After that the
                        // cached value is kept, and the display callback has been cleared by
                        // GetTempFolderSizes.
                        if (mTempFolderTotal == 0)
                        {
                            GetTempFolderSizes();
                        }
                    }));
                // Example: 600 GB of source data and a 500 GB target give 100 GB to exclude; a 700
                // GB target gives 0, which avoids unsigned wrap-around.
                mExclusionTotal = (mTargetCapacity > mSourceDataTotal) ? 0 : mSourceDataTotal - mTargetCapacity;

                // Build source folders/files scanning dictionary and treeview
                if (mFolderBuckets.Count == 0)
                {
                    // The order matters: the XML file must exist before LoadFolderExclusions reads
                    // it, and the exclusions must be loaded before IterateSourceDrives so the walk
                    // can skip them.
                    CreateTreeViewFolderExclusions();
                    LoadFolderExclusions();
                    IterateSourceDrives();
                }
                // Reached only when no exception was thrown above.
                mLock.Set();
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("CreateScanningDictionary: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the used bytes of a drive root such as "C:\". VHD backups on that drive are
        /// subtracted, and for drives other than the Windows drive the walked bucket size is used
        /// when one exists. An empty string returns 0 without logging.
        /// </summary>
        public ulong GetDriveSizeAdjustment(string drive)
        {
            UInt64 gatheredDataSize = 0;
            string text = "Boot Drive ";

            if (drive == string.Empty)
            {
                return 0;
            }
            try
            {
                DriveInfo aDrive = new DriveInfo(drive);
                // Used space is the total size minus the free space reported for the volume.
                gatheredDataSize = (UInt64)(aDrive.TotalSize - aDrive.TotalFreeSpace);

                if (mVhdExclusions.Contains(drive[0]))
                {
                    // Subtracts only when the VHD total is smaller than the used space; otherwise
                    // the error is logged and the used space is kept whole.
                    if ((ulong)mVhdExclusions[drive[0]] < gatheredDataSize)
                    {
                        gatheredDataSize -= (UInt64)mVhdExclusions[drive[0]];
                    }
                    else
                    {
                        MainWindow.mAppLog.LogError("GetDriveSizeAdjustment: Error -> VHD exclusion larger then source drive size!");
                    }
                }

                // Example: drive D: with 500 GB used and a 100 GB VHD gives 400 GB. If the bucket
                // "D:\" holds 350 GB, that value replaces the 400 GB, so the VHD subtraction no
                // longer counts for data drives that have a bucket.
                if (GetSpecialFolderPath.GetWindowsFolder()[0] != drive[0])
                {
                    if (mFolderBuckets.Contains(drive.ToUpper()))
                    {
                        gatheredDataSize = (mFolderBuckets[drive.ToUpper()] as DictFolderBucket).Size;
                    }
                    text = "Data Drive ";
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("GetDriveSizeAdjustment: Exception=" + ex.Message);
            }
            // The label stays "Boot Drive " for the Windows drive and also when an exception
            // happened before the comparison.
            MainWindow.mAppLog.LogText((@"GetDriveSizeAdjustment: " + text + drive + " Used space=").PadRight(58) + gatheredDataSize.ToString("n0").PadLeft(18));
            return gatheredDataSize;
        }
        /// <summary>
        /// Expects a root with a trailing backslash: "C:\" checks for "C:\Windows".
        /// </summary>
        private bool IsWinDrive(string drive)
        {
            if (Directory.Exists(drive + @"Windows"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Adds up the source disk's maintenance partitions, the adjusted used space of each
        /// lettered partition and, when the data drive toggle is on, a fixed 72 GB. An exception
        /// returns the total reached so far.
        /// </summary>
        public ulong GetSourceDataTotal(PartitionList plSource)
        {
            ulong sourceTotal = 0;
            try
            {
                // Cleared so that each call rebuilds the VHD totals instead of adding to the
                // previous ones.
                mVhdExclusions.Clear();
                foreach (PartitionList.DevicePartition pl in plSource.GetDevicePartitions())
                {
                    if (pl.isMaintenance == true)
                    {
                        // Maintenance partitions count with their full length scaled by 512, not
                        // with used space.
                        sourceTotal += pl.length * 512;
                        MainWindow.mAppLog.LogText("GetSourceDataTotal: Maintenance partition size=".PadRight(58) + (pl.length * 512).ToString("#,#").PadLeft(18));
                    }
                    else if (pl.driveLetter != 0 && pl.driveLetter != ' ')
                    {
                        if (BackupConfig.Instance.ConfigExecutiveSoftware)
                        {
                            if (VhdRepository.Instance._vhds != null)
                            {
                                foreach (Model.Vhds vhd in VhdRepository.Instance.GetVhdBackups())
                                {
                                    if (vhd.VhdPath[0] == pl.driveLetter)
                                    {
                                        // Once a letter has an entry, each further VHD on that
                                        // letter adds its capacity without the File.Exists check;
                                        // the first VHD is entered only if its file exists.
                                        if (mVhdExclusions.Contains(pl.driveLetter))
                                        {
                                            mVhdExclusions[pl.driveLetter] = (ulong)mVhdExclusions[pl.driveLetter] + vhd.VhdCapacity;
                                        }
                                        else if (File.Exists(vhd.VhdPath))
                                        {
                                            mVhdExclusions.Add(pl.driveLetter, vhd.VhdCapacity);
                                        }
                                    }
                                }
                            }
                        }
                        // The letter is turned into a root such as "C:\" for
                        // GetDriveSizeAdjustment, which also applies the VHD totals just gathered.
                        sourceTotal += GetDriveSizeAdjustment(pl.driveLetter + ":\\");
                    }
                }

                // The null-conditional makes a missing page count as unchecked.
                if (((MainWindow)System.Windows.Application.Current.MainWindow).mSysDataBackupPage?.toggleCreateDataDrive.IsChecked == true)
                {
                    sourceTotal += 77309411328UL;     // 72GB data drive
                }
                MainWindow.mAppLog.LogText(@"GetSourceDataTotal: Total used space=".PadRight(58) + sourceTotal.ToString("n0").PadLeft(18));
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogText("GetSourceDataTotal: Exception error=" + ex.Message);
            }
            return sourceTotal;
        }

        /// <summary>
        /// Get the Windows folder, or the VHD Windows folder when the source is a VHD.
        /// </summary>
        /// <returns>VHD Windows folder, or system Windows folder</returns>
        private string GetWindowsFolder()
        {
            if (((MainWindow)System.Windows.Application.Current.MainWindow).mDevice.IsVhdDevice)
            {
                if (vhdWindowsFolder != string.Empty)
                    return vhdWindowsFolder;
                else
                {
                    PartitionList plSource = 
                        new PartitionList(((MainWindow)Application.Current.MainWindow).devices.mSourceDevicePtr.DeviceSignature, 
                                          mLog);
                    foreach (PartitionList.DevicePartition devicePartition in plSource.GetDevicePartitions())
                    {
                        if (!devicePartition.isMaintenance)
                        {
                            MainWindow.mAppLog.LogText("GetWindowsFolder: Memory dump file size=");
                        }
                    }
                    // With no cached VHD folder this returns an empty string, after one log line
                    // for each non-maintenance partition.
                    return string.Empty;
                }
            }
            return GetSpecialFolderPath.GetWindowsFolder();
        }

        /// <summary>
        /// Measures one exclusion entry. A path containing "\*" is walked as a folder, honouring
        /// exclusions and without creating buckets; anything else is read as a single file's
        /// length.
        /// </summary>
        public ulong GetSize(string path)
        {
            UInt64 totalSize = 0;
            UInt64 size = 0;

            if (path.Contains(@"\*"))
            {
                // Resetting the counter makes path reports start fresh for this walk.
                mUpdateCounter = 0;
                RecurseSourceDrive(path.ToUpper(), false, true, ref size);
                totalSize += size;
            }
            else
            {
                FileInfo aFile = new FileInfo(path);
                size = (UInt64)aFile.Length;
                totalSize += size;
                // Gives the display a progress update after each single file.
                mDisplayTempFolderCallback?.Invoke(false);
            }
            return totalSize;
        }

        /// <summary>
        /// Recomputes the total of every temp folder exclusion entry from the start. An exception
        /// from GetSize is not caught here and reaches the caller.
        /// </summary>
        public void GetTempFolderSizes()
        {
            mTempFolderTotal = 0;
            string text = string.Empty;
            List<string> exclusionList = BackupUtil.GetExclusionList(false);
            foreach (var entry in exclusionList)
            {
                mTempFolderTotal += GetSize(entry);
            }
            mDisplayTempFolderCallback?.Invoke(true);
            // Clearing the callback after the final call stops later walks from
            // IterateSourceDrives reporting through it.
            mDisplayTempFolderCallback = null;
            MainWindow.mAppLog.LogText("GetTempFolderSizes: TOTAL SIZE OF TEMP FOLDERS=".PadRight(58) + mTempFolderTotal.ToString("#,#").PadLeft(18));
        }

        /// <summary>
        /// Returns the byte capacity it is given, without changes.
        /// </summary>
        private UInt64 GetTargetCapacity(UInt64 deviceCapacity, PartitionList plTarget)
        {
            UInt64 targetCapacity = deviceCapacity;

            return targetCapacity;
        }

        /// <summary>
        /// Writes the exclusion list as &lt;folderexclusions&gt; with one &lt;path&gt; per entry,
        /// each holding &lt;name&gt; and &lt;show&gt;0&lt;/show&gt;. Names are upper case because
        /// RecurseSourceDrive compares upper-cased full paths exactly.
        /// </summary>
        private void CreateTreeViewFolderExclusions()
        {
            // The old file is deleted first, so the list is rebuilt on each call and the existence
            // check that follows passes.
            File.Delete(Logging.GetExcludedFolderListPath());
            if (File.Exists(Logging.GetExcludedFolderListPath()) == false)
            {
                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Indent = true;
                xws.IndentChars = ("  ");
                try
                {
                    using (XmlWriter writer = XmlWriter.Create(Logging.GetExcludedFolderListPath(), xws))
                    {
                        writer.WriteStartElement("folderexclusions");
                        MainWindow mainWin = null;
                        // The main window is fetched through the dispatcher because
                        // Application.MainWindow must be read on the UI thread; the XML itself is
                        // written on the calling thread.
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                           new ThreadStart(delegate
                           {
                               mainWin = Application.Current.MainWindow as MainWindow;
                           }));
                        foreach (char c in mainWin.devices.mSourceDevicePtr.GetDriveLetters())
                        {
                            string addString = string.Empty;

                            // Write out the VHD paths, if any.
                            if (BackupConfig.Instance.ConfigExecutiveSoftware)
                            {
                                if (VhdRepository.Instance._vhds != null)
                                {
                                    foreach (Model.Vhds vhd in VhdRepository.Instance.GetVhdBackups())
                                    {
                                        // Only VHD backups marked available and stored on this
                                        // drive letter are written.
                                        if (vhd.IsVhdAvailable && vhd.VhdPath[0] == c)
                                        {
                                            writer.WriteStartElement("path");
                                            writer.WriteElementString("name", vhd.VhdPath.ToUpper());
                                            writer.WriteElementString("show", "0");
                                            writer.WriteEndElement();
                                        }
                                    }
                                }
                            }
                            if (GetSpecialFolderPath.GetWindowsFolder()[0] == c)
                            {
                                /* These are only excluded on the drive
                                 * that holds the OS.
                                 */
                                for (int i = 1; i <= 8; i++)
                                {
                                    addString = string.Empty;
                                    switch (i)
                                    {
                                        case 1:
                                            addString = GetSpecialFolderPath.GetWindowsFolder();
                                            break;
                                        case 2:
                                            addString = GetSpecialFolderPath.GetProgramFilesFolder();
                                            break;
                                        case 3:
                                            addString = GetSpecialFolderPath.GetProgramFilesX86Folder();
                                            break;
                                        case 4:
                                            addString = GetSpecialFolderPath.GetCommonAppDataFolder();
                                            break;
                                        case 5:
                                            addString = GetSpecialFolderPath.GetProfileFolder();
                                            // Removing the last segment excludes the folder that
                                            // holds the profiles: "C:\Users\Name" becomes
                                            // "C:\Users".
                                            addString = addString.Remove(addString.LastIndexOf('\\'));
                                            break;
                                        case 6:
                                            // The paging, hibernation and swap file entries are
                                            // written whether or not the files exist.
                                            addString = GetSpecialFolderPath.GetWindowsFolder()[0] + @":\pagefile.sys";
                                            break;
                                        case 7:
                                            addString = GetSpecialFolderPath.GetWindowsFolder()[0] + @":\hiberfil.sys";
                                            break;
                                        case 8:
                                            addString = GetSpecialFolderPath.GetWindowsFolder()[0] + @":\swapfile.sys";
                                            break;
                                    }

                                    if (addString != string.Empty)
                                    {
                                        writer.WriteStartElement("path");
                                        writer.WriteElementString("name", addString.ToUpper());
                                        writer.WriteElementString("show", "0");
                                        writer.WriteEndElement();
                                    }
                                }
                            }
                            for (int i = 1; i <= 10; i++)
                            {
                                addString = string.Empty;
                                switch (i)
                                {
                                    case 1:
                                        addString = c + @":\Boot";
                                        // The Boot folder is written only when the directory
                                        // exists, and continue skips the File.Exists check below,
                                        // which is false for a directory.
                                        if (Directory.Exists(addString))
                                        {
                                            writer.WriteStartElement("path");
                                            writer.WriteElementString("name", addString.ToUpper());
                                            writer.WriteElementString("show", "0");
                                            writer.WriteEndElement();
                                        }
                                        continue;
                                    case 2:
                                        addString = c + @":\autoexec.bat";
                                        break;
                                    case 3:
                                        addString = c + @":\config.sys";
                                        break;
                                    case 4:
                                        addString = c + @":\ntldr";
                                        break;
                                    case 5:
                                        addString = c + @":\bootmgr";
                                        break;
                                    case 6:
                                        addString = c + @":\boot.ini";
                                        break;
                                    case 7:
                                        addString = c + @":\io.sys";
                                        break;
                                    case 8:
                                        addString = c + @":\MSDOS.SYS";
                                        break;
                                    case 9:
                                        addString = c + @":\NTDETECT.COM";
                                        break;
                                    case 10:
                                        addString = c + @":\BOOTSECT.DAT";
                                        break;
                                }

                                // Cases 2 to 10 are files and are written only when they exist on
                                // this drive.
                                if (File.Exists(addString))
                                {
                                    writer.WriteStartElement("path");
                                    writer.WriteElementString("name", addString.ToUpper());
                                    writer.WriteElementString("show", "0");
                                    writer.WriteEndElement();
                                }
                            }

                            // A recovery drive is excluded as a whole
                            if (File.Exists(c + @":\RP.ini") &&
                                Directory.Exists(c + @":\RecoveryImage"))
                            {
                                // This "*.*" entry is the key IterateSourceDrives looks up to skip
                                // the whole drive. It is not upper-cased, but the lookup builds
                                // the key from the same letter.
                                addString = c + @":\*.*";
                                writer.WriteStartElement("path");
                                writer.WriteElementString("name", addString);
                                writer.WriteElementString("show", "0");
                                writer.WriteEndElement();
                            }
                            else
                            {
                                for (int i = 1; i <= 4; i++)
                                {
                                    switch (i)
                                    {
                                        case 1:
                                            addString = c + @":\SYSTEM VOLUME INFORMATION";
                                            break;
                                        case 2:
                                            addString = c + @":\$RECYCLE.BIN";
                                            break;
                                        case 3:
                                            addString = c + @":\RECYCLED";
                                            break;
                                        case 4:
                                            addString = c + @":\RECYCLER";
                                            break;
                                    }
                                    // These four system folders are written for every drive that
                                    // is not a recovery drive, whether or not they exist.
                                    writer.WriteStartElement("path");
                                    writer.WriteElementString("name", addString);
                                    writer.WriteElementString("show", "0");
                                    writer.WriteEndElement();
                                }
                            }
                        }

                        /************************************************************************************
                         * Exclude the folders that hold the temporary folder entries.
                         ************************************************************************************/
                        foreach (string sTmpDir in BackupUtil.GetExclusionList(false))
                        {
                            // Excludes the folder that holds each temp entry: "C:\Windows\Temp\*"
                            // gives "C:\WINDOWS\TEMP". An entry with no backslash makes Substring
                            // throw, and the outer catch ends the file at that point.
                            string lastDir = sTmpDir.Substring(0, (sTmpDir.LastIndexOf("\\")));
                            writer.WriteStartElement("path");
                            writer.WriteElementString("name", lastDir.ToUpper());
                            writer.WriteElementString("show", "0");
                            writer.WriteEndElement();
                        }

                        // Site license exclusions have their own catch, so a failure there still
                        // lets the root element be closed.
                        try
                        {
                            foreach (string sTmpDir in SiteLicenseConfig.Instance.SiteExclusions)
                            {
                                writer.WriteStartElement("path");
                                writer.WriteElementString("name", sTmpDir.ToUpper());
                                writer.WriteElementString("show", "0");
                                writer.WriteEndElement();
                            }
                        }
                        catch (Exception ex)
                        {
                            MainWindow.mAppLog.LogError("CreateTreeViewFolderExclusions: Site license exception=" + ex.Message);
                        }
                        writer.WriteEndElement();
                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("CreateTreeViewFolderExclusions: Exception=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the XML back into mExludedPaths, keyed by name with true when show is not "0". DTD
        /// processing is prohibited and no resolver is set.
        /// </summary>
        public void LoadFolderExclusions()
        {
            using (XmlReader reader = new XmlTextReader(Logging.GetExcludedFolderListPath()) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(reader);
                    XmlElement xRoot = xDoc.DocumentElement;
                    // Starts at the first <path> child and then follows siblings. A sibling
                    // without <name> or <show> throws, and the outer catch stops reading there.
                    XmlNode xNode = xRoot["path"];
                    if (xRoot.ChildNodes.Count > 0)
                    {
                        do
                        {
                            string path = xNode["name"].InnerText;
                            bool display = !(xNode["show"].InnerText == "0");
                            try
                            {
                                // A duplicate name makes Add throw; it is logged and the loop goes
                                // on with the next entry, keeping the first value.
                                mExludedPaths.Add(path, display);
                                mLog.LogText("LoadFolderExclusions: Exclusion added=" + path);
                            }
                            catch (Exception ex)
                            {
                                mLog.LogError("LoadFolderExclusions: Add dictionary exception error=" + ex.Message);
                            }
                            xNode = xNode.NextSibling;
                        }
                        while (xNode != null);
                    }
                }
                catch (Exception ex)
                {
                    mLog.LogError("LoadFolderExclusions: Exception error=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the drives and library buckets. Only the main window lookup runs through the
        /// dispatcher; the drive walk runs on the calling thread.
        /// </summary>
        private void IterateSourceDrives()
        {
            UInt64 driveSize = 0;
            UInt64 size = 0;

            MainWindow mainWin = null;
            // Only the MainWindow lookup runs through the dispatcher; the recursion below runs on
            // the calling thread.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    mainWin = Application.Current.MainWindow as MainWindow;
                }));
                    driveSize = 0;
                    size = 0;
                    foreach (char c in mainWin.devices.mSourceDevicePtr.GetDriveLetters())
                    {
                        size = 0;
                        try
                        {
                            // The "*.*" key is written only for recovery drives, so such a drive
                            // is skipped entirely.
                            if (mExludedPaths.Contains(c.ToString() + @":\*.*") == false)
                            {
                                mUpdateCounter = 0;
                                // saveBuckets is true, so every folder on the drive gets its own
                                // bucket keyed by its upper-case path with a trailing backslash.
                                RecurseSourceDrive((c + @":\").ToUpper(), true, true, ref size);
                                MainWindow.mAppLog.LogText((@"IterateSourceDrives: " + c + @":\" + " -> Data available for exclusion=").PadRight(58) + 
                                                            size.ToString("#,#").PadLeft(18));
                            }
                            else
                            {
                                MainWindow.mAppLog.LogText("IterateSourceDrives: " + c + @":" + " -> Recovery drive skipped");
                            }
                        }
                        catch (Exception ex)
                        {
                            MainWindow.mAppLog.LogError("IterateSourceDrives: " + c + @":\" + " -> Exception=" + ex.Message);
                        }
                        driveSize += size;
                    }

            DictFolderBucket Bucket = new DictFolderBucket();
            Bucket.Size = driveSize;
            // The drives bucket sums the walked size of every source drive, after exclusions.
            mFolderBuckets.Add(DRIVES_ICON + @"\", Bucket);

            UInt64 libSize = 0;
            bool mExcludeTempOptions = false;
            // The checkbox is read on the UI thread; the null-conditional makes a missing page
            // count as unchecked.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                new ThreadStart(delegate
                {
                    mExcludeTempOptions = BackupConfig.Instance.ConfigExecutiveSoftware &&
                        ((MainWindow)Application.Current.MainWindow).mLaunchOptionsPage?.chkExcludeData.IsChecked == true;
                }));
            foreach (DirInfoSpecial dInfo in GetSpecialFolderList())
            {
                size = 0;
                try
                {
                    // Special folders usually lie on a drive walked above, so their bucket keys
                    // already exist. Those Add calls throw inside RecurseSourceDrive and are
                    // logged, the first bucket is kept, and the file and byte counters are added a
                    // second time.
                    RecurseSourceDrive(dInfo.mDirInfo.FullName.ToUpper() + @"\", true, true, ref size);
                    MainWindow.mAppLog.LogText(@"IterateSourceDrives: Data size=".PadRight(58) + size.ToString("#,#").PadLeft(18) + " -> " + dInfo.mDirInfo.FullName);
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("IterateSourceDrives: " + dInfo.mDirInfo.FullName + " -> Exception=" + ex.Message);
                }

                // With the option on, Downloads goes to mDownloadSize instead of the library
                // total. mDownloadSize is added to, not reset, on each run.
                if (mExcludeTempOptions && dInfo.mDisplayName == "Downloads")
                {
                    mDownloadSize += size;
                }
                else
                {
                    libSize += size;
                }
            }
            DictFolderBucket Bucket2 = new DictFolderBucket();

            try
            {
                Bucket2.Size = libSize;
                // When the option is off, the loop above has already put Downloads into libSize,
                // and mDownloadSize is added on top.
                if (!mExcludeTempOptions)
                {
                    // Include DL size in the count
                    Bucket2.Size += mDownloadSize;
                }
                mFolderBuckets.Add(LIBRARY_ICON + @"\", Bucket2);
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("IterateSourceDrives: Libraries exception=" + ex.Message);
            }
        }
        /// <summary>
        /// Adds the bytes of the files under sourcePath to totalSize, recursing into every
        /// subfolder that is not excluded and not a reparse point. When saveBuckets is set, it
        /// records a bucket for each folder. It returns the HRESULT of the last exception caught at
        /// this level, or 0; the results of the recursive calls are not used.
        /// </summary>
        private int RecurseSourceDrive(string sourcePath, bool saveBuckets, bool chkExclusions, ref UInt64 totalSize)
        {
            int error = 0;
            string file = string.Empty;

            // Splits a trailing pattern off: "C:\WINDOWS\TEMP\*" gives folder "C:\WINDOWS\TEMP"
            // and pattern "*".
            if (sourcePath.Contains('*'))
            {
                file = sourcePath.Substring((sourcePath.LastIndexOf('\\') + 1));
                sourcePath = sourcePath.Substring(0, sourcePath.LastIndexOf('\\'));
            }
            DirectoryInfo dInfo = new DirectoryInfo(sourcePath);

            // Try to get all files in the directory
            try
            {
                ulong fileTotal = 0;
                // Each part has its own try, so a failed file listing still lets subfolders be
                // walked and the bucket be saved.
                foreach (FileInfo fInfo in dInfo.EnumerateFiles(file))
                {
                    if (chkExclusions == false ||
                        mExludedPaths.Contains(fInfo.FullName.ToUpper()) == false)
                    {
                        // Reparse points and files with the recall-on-access bit are skipped, so
                        // they add nothing to the totals.
                        if (((fInfo.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint) &&
                            ((int)(fInfo.Attributes & (FileAttributes)FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS))
                        {
                            long size = fInfo.Length;
                            mByteTotal += (ulong)size;
                            totalSize += (ulong)size;
                            fileTotal += (ulong)size;
                            mFileTotal++;
                        }
                    }
                }
                // The display callback fires once per folder, after its files, until
                // GetTempFolderSizes clears it.
                mDisplayTempFolderCallback?.Invoke(false);
            }
            catch (Exception ex)
            {
                error = Marshal.GetHRForException(ex);
                mLog.LogText("RecurseSourceDrive: File section -> Exception=" + ex.Message + ", error=" + error + ", for path: " + sourcePath);
            }

            try
            {
                foreach (DirectoryInfo subDir in dInfo.EnumerateDirectories())
                {
                    if (chkExclusions == false
                        ||
                        mExludedPaths.Contains(subDir.FullName.ToUpper()) == false
                        )
                    {
                        // Skipping reparse-point folders keeps junctions from being followed,
                        // which could count data twice or loop.
                        if ((subDir.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                        {
                            mUpdateCounter++;
                            // Example: the 50th qualifying folder reports its path and resets the
                            // counter, so reports come every 50 folders across the walk.
                            if (mUpdateCounter == UPDATE_FREQUENCY)
                            {
                                mUpdateCounter = 0;
                                mUpdateScanningPathCallback?.Invoke(subDir.FullName);
                            }

                            mFolderTotal++;
                            UInt64 dirSize = 0;
                            // Each subfolder starts from its own zero total, so its bucket holds
                            // only its own subtree before that total is added to the parent.
                            RecurseSourceDrive(subDir.FullName.ToUpper() + @"\", saveBuckets, chkExclusions, ref dirSize);
                            totalSize += dirSize;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A folder whose subfolder listing fails is still counted once, and the sizes
                // gathered before the failure are kept.
                mFolderTotal++;
                error = Marshal.GetHRForException(ex);
                mLog.LogText("RecurseSourceDrive: Folder section -> Exception=" + ex.Message + ", error=" + error + ", for path: " + sourcePath);
            }

            try
            {
                if (saveBuckets)
                {
                    DictFolderBucket Bucket = new DictFolderBucket();
                    Bucket.Size = totalSize;
                    // The key is sourcePath as passed in, so callers must upper-case it and add
                    // the trailing backslash. A duplicate key throws and is logged, and the
                    // existing bucket stays as it was.
                    mFolderBuckets.Add(sourcePath, Bucket);
                }
            }
            catch (Exception ex)
            {
                error = Marshal.GetHRForException(ex);
                mLog.LogText("RecurseSourceDrive: Folder section -> Dictionary Exception=" + ex.Message + ", error=" + error + ", for path: " + sourcePath);
            }
            return error;
        }
    }
}
