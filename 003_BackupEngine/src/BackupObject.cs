////////////////////////////////////////////////////////////////////////////////////////////////////
// file:	BackupEngine\BackupObject.cs
//
// summary:	Implements the backup object class
////////////////////////////////////////////////////////////////////////////////////////////////////

using Alphaleonis.Win32.Filesystem;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using BackupUtilities;
using BackupUtilities.Shared;
using SqlItemQueue;
using static BackupUtilities.NativeMethods;
using static BackupUtilities.BackupConfig;
using static BackupUtilities.Shared.GetSpecialFolderPath;

////////////////////////////////////////////////////////////////////////////////////////////////////
/// <summary>   Backup object. </summary>
////////////////////////////////////////////////////////////////////////////////////////////////////

namespace BackupEngine
{
    /// <summary>
    /// Singleton that runs the copy phase of a job: the full folder scan, the database-driven list
    /// (optionally through shadow copies), and a fixed set of hive, profile and app database files.
    /// Per-run state lives in instance fields that each entry point sets and clears, so runs on one
    /// instance share that state.
    /// </summary>
    public class BackupObject: object
    {
        /// <summary>
        /// Static, so every BackupObject sends progress through this one struct. The constructor
        /// sets its id.
        /// </summary>
        public static PipeServer.ProgressStruct mFileProgress = new PipeServer.ProgressStruct();
        public PipeServer mProgressPipe = new PipeServer(PipeAccess.Progress);

        // Backup item meter progress file counter
        private static int ProgressFrequency = 20;
        /// <summary>
        /// Counts CopyCallback calls, and a message goes out when it reaches ProgressFrequency.
        /// Setting it to ProgressFrequency - 1 makes the very next call send.
        /// </summary>
        private long mProgressUpdateCounter = 0L;

        // Current job item for the progress meter
        private int mCurrentJobItem = 0;

        // list of 500 items per page to backup
        public const int mSqlListLimit = 500;

        // Win32 error codes returned by the backup routines
        private const int ERROR_DISK_FULL = 112;
        private const int ERROR_CANT_ACCESS_FILE = 1920;
        /// <summary>
        /// Reported by BackupSqlList and BackupFolderFullScan when an item on the Windows drive has
        /// no target drive letter.
        /// </summary>
        private const int ERROR_SYSTEM_DRIVE_MISSING = 4308;

        // log files
        public static Logging mLog = new Logging(Logging.LogFile.Backup);
        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        // database file paths
        public static string mBackupSql = null;
        public static string mErrorSql = null;

        // shadow copy access
        public static Mutex mLock = new Mutex();
        /// <summary>
        /// ResetUIForNextBackupItem reads this without a null check.
        /// </summary>
        public static NativeMethods.PartitionDeviceMsgDelegate mUiCallback = null;

        // singleton object
        private static BackupObject Inst = null;

        // file version db
        private SQLiteFileVersions mFileVersionDb = null;
        /// <summary>
        /// Called after a successful copy with the source path, the destination folder and the
        /// access type.
        /// </summary>
        public delegate bool FileVersionDelegate(string source, string dest, DatabaseAccessType type);
        private FileVersionDelegate mFileVersionMethod = null;

        // is exclusions defined 
        private bool mCheckExclusions = false;

        // Backup item task for differential and transmit backup reading
        public static FileBackupItemManager mBackupItemMgr = null;

        // Internal routines
        private string mDestPath = null;
        private bool mUseShadowCopy = false;
        /// <summary>
        /// Keys are the boxed drive-letter char from an item's source path. They must be chars in
        /// the same case as item.mSourcePath[0]. Values are ShadowDriveGuids.
        /// </summary>
        private Hashtable mShadowPathHash = null;
        private string mShadowPath = null;
        /// <summary>
        /// Number of characters BackupFile strips from the start of a source path. 3 removes a
        /// drive root such as "C:\"; in shadow mode it is the shadow path length.
        /// </summary>
        private int mPathPtr = 3;

        // current file size transferred
        public ulong mBytesBackedUp = 0L;
        /// <summary>
        /// Counts files BackupFile copied, symbolic links, and failures that callers add
        /// themselves. It feeds the progress message and the full-scan total.
        /// </summary>
        public uint mFilesBackedUp = 0;

        // error counters
        public uint mFolderTotal;
        public uint mListFilesBackedUp;
        public ulong mListBytesBackedUp;
        public uint mListFileErrors;
        public ulong mListByteErrors;

        // system backup toggle
        public bool mSystemBackup = true;

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Default constructor. </summary>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public BackupObject()
        {
            // mFileProgress, mBackupSql and mErrorSql are static, so building another instance
            // sets them for all.
            mFileProgress.id = PipeServer.MessageFlag.BackupItemUpdate;
            mBackupSql = Logging.GetBackupDatabasePath();
            // Each instance built adds its own CopyCallback subscription to
            // BackupData.ProgressRoutine; nothing here removes one.
            mErrorSql = Logging.GetErrorDatabasePath();

            // Register Routine subscription
            BackupData.ProgressRoutine += CopyCallback;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   When implemented in a derived class, gets the instance. </summary>
        ///
        /// <value> The instance. </value>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public static BackupObject Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new BackupObject();
                }
                return Inst;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Fast backup using filesystem API folder and file creation. </summary>
        ///
        /// <param name="sourcePath">       Full pathname of the source file. </param>
        /// <param name="destFolder">       Pathname of the destination folder. </param>
        /// <param name="pathOffset">       Offset into the array. </param>
        /// <param name="checkFolder">      True to check folder. </param>
        /// <param name="fileSize">         [in,out] Size of the file. </param>
        /// <param name="noQueue">          True if no read queue. </param>
        /// <param name="myMethodName">     (Optional) Name of my method. </param>
        ///
        /// <returns>   An int. </returns>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public int BackupFile(string sourcePath, string destFolder, int pathOffset, bool checkFolder, ref ulong fileSize, bool noQueue, FileVersionDelegate myMethodName = null)
        {
            int result = Constants.ERROR_SUCCESS;
            // Example: sourcePath "C:\Data\a.txt", pathOffset 3 and destFolder "E:\Bk\" give
            // "E:\Bk\Data\a.txt". With a shadow prefix, pathOffset is the prefix length and the
            // same relative part is left. A separator is added to destFolder when it has none.
            string destPath = destFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + sourcePath.Remove(0, pathOffset);

            // With the read queue disabled in the configuration, every copy takes the direct route
            // whatever the caller asked.
            if (mBackupConfig.ConfigBackupReadQueueEnabled == false)
                noQueue = true;

            try
            {
                // The mutex is static, so copies from all instances and threads run one at a time.
                // A Mutex belongs to the thread that took it, so the ReleaseMutex in finally must
                // run on this same thread.
                mLock.WaitOne();

                // The full scan passes true only for the first file of each folder, so the check
                // runs once per folder.
                if (checkFolder && Directory.Exists(Path.GetDirectoryName(destPath)) == false)
                {
                    CreateMissingFolders(sourcePath, destPath);
                }

                if (noQueue)
                {
                    result = BackupData.Inst.BackupFileNoQueue(sourcePath, destPath, ref fileSize);
                }
                else
                {
                    result = BackupData.Inst.BackupFile(sourcePath, destPath, ref fileSize);
                }

                // Access denied is retried once, and only when the destination already exists. Its
                // attributes are reset to Normal so a read-only, hidden or system copy can be
                // deleted, then the copy runs again. If the destination is absent the error is
                // returned unchanged.
                if (result == Constants.ERROR_ACCESS_DENIED)
                {
                    // Throw out system files or files that are hidden or SYSTEM but do exist in non SYSTEM apps.

                    // Check if a destination exists and is hidden, erase it and retry.
                    if (File.Exists(destPath))
                    {
                        File.SetAttributes(destPath, System.IO.FileAttributes.Normal);
                        File.Delete(destPath);

                        // Second pass
                        if (noQueue)
                        {
                            result = BackupData.Inst.BackupFileNoQueue(sourcePath, destPath, ref fileSize);
                        }
                        else
                        {
                            result = BackupData.Inst.BackupFile(sourcePath, destPath, ref fileSize);
                        }

                        if (result == Constants.ERROR_SUCCESS)
                        {
                            mLog.LogError("BackupFile: Retry ERROR_ACCESS_DENIED Success -> " + sourcePath);
                        }
                        else
                        {
                            mLog.LogError("BackupFile: Retry ERROR_ACCESS_DENIED Failed -> " + sourcePath);
                        }
                    }
                }
                else if (result == Constants.ERROR_SUCCESS)
                {
                    // File versions are recorded only in this branch: after a copy that succeeded
                    // on the first attempt, and only when a delegate was passed. System backups
                    // pass null. The delegate gets the destination folder, not the full
                    // destination path.
                    if (myMethodName != null)
                    {
                        myMethodName(sourcePath, destFolder, DatabaseAccessType.Insert);
                    }

                    if (Logging.IsDetailedLoggingLevel2)
                    {
                        mLog.LogError("BackupFile: Success -> " + sourcePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // An error code the copy already returned is kept. Only when the exception cut
                // into a success does the last Win32 error replace it, or the exception's HRESULT
                // when no Win32 error is set.
                if (result == Constants.ERROR_SUCCESS)
                    result = Marshal.GetLastWin32Error();
                if (result == Constants.ERROR_SUCCESS)
                    result = Marshal.GetHRForException(ex);
            }
            finally
            {
                if (result == Constants.ERROR_SUCCESS)
                {
                    // Only successes are counted here; callers that want failures counted add them
                    // themselves.
                    mFilesBackedUp++;
                }

                mLock.ReleaseMutex();
            }

            return result;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        ///  <summary> Backup a file list with a boot shadow copy. </summary>
        ///
        /// <param name="sqlPath">     Filesystem containing the database. </param>
        /// <param name="jobGuid">     Job Unique Identifier. </param>
        /// <param name="incremental"> True to incremental. </param>
        /// <param name="fileTotal">   [in,out] Total number of files. </param>
        /// <param name="byteTotal">   [in,out] Total number of bytes. </param>
        /// <param name="folderTotal"></param>
        /// <param name="fileErrors">  [in,out] Number of file errors. </param>
        /// <param name="byteErrors">  [in,out] Number of byte errors. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public void BackupSqlListWithShadowCopy(SqlDatabaseType sqlPath, Guid jobGuid, bool incremental, ref uint fileTotal, ref ulong byteTotal, ref uint folderTotal, ref uint fileErrors, ref ulong byteErrors, Hashtable shadowPathHash)
        {
            // Shadow mode reaches BackupSqlList and BackupSqlItem through fields, not parameters.
            // finally turns it off so later plain calls use live paths. The result of
            // BackupSqlList is not passed on, and exceptions are only logged. mShadowPathHash
            // stays set afterwards, and BackupOneDriveFolder and BackupExcludedWatcherItems read
            // it.
            mUseShadowCopy = true;
            mShadowPathHash = shadowPathHash;

            try
            {
                BackupSqlList(sqlPath, jobGuid, incremental, ref fileTotal, ref byteTotal, ref folderTotal, ref fileErrors, ref byteErrors);
            }
            catch (Exception ex)
            {
                mLog.LogError("BackupSqlListWithShadowCopy: Exception error=" + ex.Message);
            }
            finally
            {
                mShadowPath = null;
                mUseShadowCopy = false;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Backup a file list with progress meter. </summary>
        ///
        /// <param name="jobGuid">      The job unique identifier. </param>
        /// <param name="incremental">  True to incremental. </param>
        /// <param name="fileTotal">    [in,out] The file total. </param>
        /// <param name="byteTotal">    [in,out] The byte total. </param>
        /// <param name="folderTotal">          [in,out] Total number of folders. </param>
        ///
        /// <returns>   An int. </returns>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public int BackupSqlList(SqlDatabaseType sqlPath, Guid jobGuid, bool incremental, ref uint fileTotal, ref ulong byteTotal, ref uint folderTotal, ref uint fileErrors, ref ulong byteErrors)
        {
            // Walks each job item, pages that item's stored rows out of the database named by
            // sqlPath, and has watcherDb call BackupSqlItem for each row. Per-item counts are
            // added to the ref totals, so callers must start them at zero.
            int result = Constants.ERROR_SUCCESS;
            SQLiteFileItem dbMsg = null;
            SQLiteFiles watcherDb = null;

            int missingDriveError = 0;
            int diskFullError = 0;

            // Every call makes a new item manager and write task. finally marks the queue complete
            // and waits for the task before dropping the manager and BackupData.Inst.
            mBackupItemMgr = new FileBackupItemManager(mLog);
            mBackupItemMgr.mBackupQueueFileCallback = BackupData.Inst.BackupQueueFile;
            Task q = mBackupItemMgr.LaunchWriteThread(false);

            try
            {
                mLog.LogText("BackupSqlList: Entry -> Job guid=" + jobGuid.ToString());

                // Determine if system backup or not.
                mSystemBackup = BackupConfig.Instance[jobGuid].Schedule.IsSystemBackup;
                mLog.LogText("BackupSqlList: Is system backup=" + mSystemBackup.ToString());

                // new file item processed
                dbMsg = new SQLiteFileItem();
                watcherDb = new SQLiteFiles(SqlDatabaseType.CollectedWatcher, mLog);
                dbMsg.SetGuid = jobGuid;

                watcherDb = new SQLiteFiles(sqlPath, mLog);
                // watcherDb passes each row it reads to BackupSqlItem through this callback. The
                // shadow and destination fields for the item must be set before GetSqlItem runs.
                watcherDb.mCallback = BackupSqlItem;

                // for the update version check
                JobData backupItem = BackupConfig.Instance[jobGuid];

                // initialize the object
                if (mSystemBackup)
                    mFileVersionDb = null;
                else
                    mFileVersionDb = new SQLiteFileVersions(((ShortGuid)jobGuid).ToString(), false, mLog);

                // The version database must exist before this delegate is built from it. For
                // system backups both stay null, and BackupFile records no versions.
                mFileVersionMethod = mSystemBackup ? null : new FileVersionDelegate(mFileVersionDb.AccessVersions);

                mLog.LogText("BackupSqlList: Job item count=" + backupItem.numItems.ToString());

                for (int i = 0; i < backupItem.numItems; i++)
                {
                    ItemData item = BackupConfig.Instance[jobGuid].ItemArray[i];

                    // reset item error counters           
                    // mFolderTotal runs on for the whole job: the item's folders are its gain
                    uint itemFolderStart = mFolderTotal;
                    mListFilesBackedUp = 0;
                    mListBytesBackedUp = 0;
                    mListFileErrors = 0;
                    mListByteErrors = 0;

                    // check that the disk is accessible, if not goto next item.
                    if (!item.IsLetterAssignedToTarget || !Directory.Exists(Path.GetPathRoot(item.mDestPath)))
                    {
                        mLog.LogText("BackupSqlList: Job item #" + item.mItemNum.ToString() + " is not assigned a drive letter");

                        // A missing target is skipped, not treated as fatal.
                        // ERROR_SYSTEM_DRIVE_MISSING is kept only for a system or VHD system
                        // backup of the Windows drive. It is reported at the end if nothing else
                        // failed.
                        if ((backupItem.Schedule.IsSystemBackup || backupItem.Schedule.IsVhdSystemBackup) && item.mSourcePath[0] == GetSpecialFolderPath.GetWindowsFolder()[0])
                            missingDriveError = ERROR_SYSTEM_DRIVE_MISSING;

                        continue;
                    }

                    mLog.LogText("BackupSqlList: Job item #" + item.mItemNum.ToString() + " shadow copy " + item.mDestPath);

                    dbMsg.ItemNum = item.mItemNum;
                    dbMsg.BackupPath = item.mDestPath;

                    // grab the db items in limit/offset pages
                    if (mUseShadowCopy)
                    {
                        // An empty mShadowPath means no shadow copy exists for this drive letter,
                        // and the item is logged and skipped.
                        mShadowPath = string.Empty;

                        // Lookup shadow guid hash table
                        if (mShadowPathHash.ContainsKey(item.mSourcePath[0]))
                        {
                            // Get Shadow UID 
                            mShadowPath = ((ShadowDriveGuids)mShadowPathHash[item.mSourcePath[0]]).shadowPath;
                        }
                        
                        // Not found then must not have a directory path, so exit
                        if (mShadowPath == string.Empty)
                        {
                            mLog.LogError("BackupSqlList: Skipping backup item for failed ShadowCopy volume: " + item.mSourcePath);
                            continue;
                        }

                        mLog.LogText("BackupSqlList: ShadowCopy volume: " + item.mSourcePath);
                        // BackupSqlItem builds shadow paths as mShadowPath plus the live path
                        // without "C:\". Stripping mShadowPath.Length characters in BackupFile
                        // then leaves the same relative part as in plain mode. This only works if
                        // the shadow path ends with a separator.
                        mPathPtr = mShadowPath.Length;
                           
                    }
                    else
                    {
                        mPathPtr = 3;
                    }

                    // BackupFile and BackupSqlItem append relative paths to mDestPath, so it must
                    // end with a separator.
                    mDestPath = item.mDestPath[item.mDestPath.Length - 1] == Path.DirectorySeparatorChar ? item.mDestPath : item.mDestPath + Path.DirectorySeparatorChar;

                    // GetSqlItem sets maxSelect to the number of rows it read, and a full page of
                    // 500 asks for another. Example: 1234 rows give pages of 500, 500 and 234, and
                    // the short page ends the loop. Exactly 1000 rows need a third query that
                    // returns nothing.
                    int maxSelect = mSqlListLimit;
                    int offset = 0;

                    // While the query returns full data items, i.e. < 500, query for more.
                    while (maxSelect == mSqlListLimit)
                    {
                        // Get db access type
                        DatabaseAccessOptions dbOption = mUseShadowCopy ? DatabaseAccessOptions.BootShadowCopy : DatabaseAccessOptions.None;
                        // Only None and QueueResults queries move the offset. With BootShadowCopy
                        // every query starts again at offset 0, so the loop ends only when a query
                        // returns fewer than 500 rows.
                        if (dbOption == DatabaseAccessOptions.None && sqlPath == SqlDatabaseType.CollectedWatcher)
                        {
                            // CollectedWatcher db all item are in this db, so must use RAW or QUEUE order to collect them
                            dbOption = DatabaseAccessOptions.QueueResults;
                        }

                        // get the items from the database
                        result = watcherDb.GetSqlItem(jobGuid, item.mItemNum, offset, mSqlListLimit, dbOption, DatabaseQueryOrder.Normal, ref maxSelect);

                        // Exit for-loop on user cancel
                        if (result == Constants.ERROR_CANCELLED)
                            break;

                        // exit on disk out of space
                        if (result == ERROR_DISK_FULL)
                        {
                            // A full disk ends paging for this item only. Later items are still
                            // tried, and the code is reported at the end if no other error
                            // remains.
                            diskFullError = ERROR_DISK_FULL;
                            break;
                        }

                        // if no error and the count == mListLimit, query for more
                        if (dbOption == DatabaseAccessOptions.None || dbOption == DatabaseAccessOptions.QueueResults)
                        {
                            // get next set of items on the next call
                            offset += maxSelect;
                        }
                    }

                    try
                    {
                        // show last item if exit before the uiUpdateCnt counter goes to 0
                        mProgressUpdateCounter = ProgressFrequency - 1;
                        // An empty file name keeps the last name shown, and zero bytes leave the
                        // total unchanged, so this call only flushes the current counts.
                        CopyCallback("", 0);
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("BackupSqlList: CopyCallback exception=" + ex.Message + "");
                    }

                    // last item to be processed by the user interface
                    fileTotal += mListFilesBackedUp;
                    byteTotal += mListBytesBackedUp;
                    folderTotal += mFolderTotal - itemFolderStart;
                    fileErrors += mListFileErrors;
                    byteErrors += mListByteErrors;

                    // Abort processing on user cancel
                    if (result == Constants.ERROR_CANCELLED)
                        break;

                }

                // write last items from callback at end of items processing
                if (fileTotal > 0)
                {
                    // Final flush for the job, skipped when no file at all was processed.
                    mProgressUpdateCounter = ProgressFrequency - 1;
                    CopyCallback(dbMsg.Path, 0);
                }
            }
            catch (Exception ex)
            {
                // An exception becomes an HRESULT, which then takes precedence over the
                // drive-missing and disk-full codes below.
                result = Marshal.GetHRForException(ex);
                mLog.LogError("BackupSqlList: Exception error=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
            }
            finally
            {
                // Cleared in finally so that, once this run ends, CreateMissingFolders and later
                // calls stop copying source attributes, security and short names.
                mSystemBackup = false;
                mFileVersionDb = null;
                mFileVersionMethod = null;

                // end write thread after all processing is completed
                if (q != null)
                {
                    // completed adding transmit transfer nodes    
                    mBackupItemMgr.mBackupItemQueue.Complete = true;
                    q.Wait();
                    mBackupItemMgr.mBackupItemQueue = null;
                    mBackupItemMgr = null;
                    BackupData.Inst.mBufferPool = null;
                    BackupData.Inst = null;
                }
            }

            // result holds only the outcome of the last query. When it is success, a missing
            // system drive is reported ahead of a full disk.
            if (result == Constants.ERROR_SUCCESS)
            {
                if (missingDriveError != 0)
                {
                    result = missingDriveError;
                }
                else if (diskFullError != 0)
                {
                    result = diskFullError;
                }
            }

            return result;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Backup OneDrive files. </summary>
        ///
        /// <param name="jobGuid">  The job unique identifier. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public void BackupOneDriveFolder(Guid jobGuid)
        {
            // Copies selected files from the top of the OneDrive folder through the shadow copy of
            // the system drive. It depends on mShadowPathHash being left set by
            // BackupSqlListWithShadowCopy; without it the lookup throws and is logged.
            ulong ignore = 0;

            try
            {
                // we need the item destination path
                foreach (ItemData backupItem in BackupConfig.Instance.GetBackupJobItems(jobGuid))
                {
                    // Every job item on the system drive repeats the copy into its own
                    // destination.
                    mShadowPath = string.Empty;

                    // check for OneDrive registry setting updates
                    if (Environment.GetFolderPath(Environment.SpecialFolder.System)[0] == backupItem.mSourcePath[0])
                    {
                        // Lookup shadow guid hash table
                        if (mShadowPathHash.ContainsKey(backupItem.mSourcePath[0]))
                        {
                            // Get Shadow UID 
                            mShadowPath = ((BackupObject.ShadowDriveGuids)mShadowPathHash[backupItem.mSourcePath[0]]).shadowPath;
                        }

                        // Not found then must not have a directory path, so exit
                        if (mShadowPath == string.Empty)
                        {
                            mLog.LogError("BackupOneDriveFolder: Skipping backup item for failed ShadowCopy volume: " + backupItem.mSourcePath);
                            // break, not continue: the first system-drive item with no shadow copy
                            // ends the whole method.
                            break;
                        }

                        ignore = 0;
                        string filePath = string.Empty;

                        try
                        {
                            // The folder is listed on the live volume; only the read below goes
                            // through the shadow copy.
                            foreach (string onedriveFiles in Directory.EnumerateFiles((GetSpecialFolderPath.GetSkyDriveFolder(mLog) + "\\"), ".????????-*.*", System.IO.SearchOption.TopDirectoryOnly))
                            {
                                // replace the boot drive name to use with shadow copy
                                filePath = mShadowPath + onedriveFiles.Remove(0, 3);

                                // 008CF650-3A8D-4649-87A6-886F54D862D7.odl 37 characters of guid string
                                if (Path.GetFileName(filePath).Length == 37)
                                {
                                    // Only names exactly 37 characters long are copied; other
                                    // pattern matches are passed over. The copy bypasses the read
                                    // queue. Using the shadow prefix length as the offset keeps
                                    // the destination relative to the drive root.
                                    if (BackupFile(filePath, backupItem.mDestPath, mShadowPath.Length, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                    {
                                        mLog.LogText("BackupOneDriveFolder: BackupFile failed -> " + onedriveFiles);
                                        // BackupFile has already counted successes, so counting
                                        // failures here makes each attempted file count once.
                                        mFilesBackedUp++;
                                    }
                                    else
                                    {
                                        mLog.LogText("BackupOneDriveFolder: BackupFile Success -> " + onedriveFiles);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Marshal.GetHRForException(ex);
                            mLog.LogError("BackupOneDriveFolder: Exception error=" + ex.Message);
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                Marshal.GetHRForException(ex);
                mLog.LogError("BackupOneDriveFolder: Exception error=" + ex.Message);
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Backup excluded Watcher drivers, registry unmounted and database files. </summary>
        ///
        /// <param name="jobGuid">  The job unique identifier. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public int BackupExcludedWatcherItems(Guid jobGuid)
        {
            // Copies the registry hives, the profile's class and user hives, and the app's .db3
            // files from the shadow copy of the system drive. They go into the first job item
            // whose source is on that drive, then the method stops. Returns the HRESULT of the
            // last group that threw, or success.
            mLog.LogText("BackupExcludedWatcherItems: Entry OK");

            // excluded Watcher items
            int result = Constants.ERROR_SUCCESS;
            string destinationPath = string.Empty;

            try
            {
                // we need the item destination path
                foreach(ItemData backupItem in BackupConfig.Instance.GetBackupJobItems(jobGuid))
                {

                    mShadowPath = string.Empty;

                    // Backup system registry hives etc.
                    destinationPath = Environment.GetFolderPath(Environment.SpecialFolder.System);

                    // Items are matched on the drive letter of the System folder alone.
                    if (destinationPath[0] == backupItem.mSourcePath[0])
                    {
                        // Lookup shadow guid hash table
                        if (mShadowPathHash.ContainsKey(backupItem.mSourcePath[0]))
                        {
                            // Get Shadow UID 
                            mShadowPath = ((BackupObject.ShadowDriveGuids)mShadowPathHash[backupItem.mSourcePath[0]]).shadowPath;
                        }

                        // Not found then must not have a directory path, so exit
                        if (mShadowPath == string.Empty)
                        {
                            mLog.LogError("BackupExcludedWatcherItems: Skipping backup item for failed ShadowCopy volume: " + backupItem.mSourcePath);
                            // As in BackupOneDriveFolder, a missing shadow copy ends the method
                            // instead of trying other items.
                            break;
                        }

                        ulong ignore = 0;
                        // The offset is the shadow path length, so each file lands under the item
                        // destination at its path relative to the drive root.
                        int pathPtr = mShadowPath.Length;

                        // Backup registry files
                        try
                        {
                            // Each group has its own try, so a listing failure in one does not
                            // stop the next. The patterns take every file whose name starts with
                            // the hive name, not only the hive itself.
                            foreach (string registryFiles in Directory.EnumerateFiles(destinationPath + "\\config\\", "software*"))
                            {
                                // replace the boot drive name to use with shadow copy
                                string filePath = mShadowPath + registryFiles.Remove(0, 3);

                                if (BackupFile(filePath, backupItem.mDestPath, pathPtr, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile software failed -> " + registryFiles);
                                    mFilesBackedUp++;
                                }
                                else
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile software Success -> " + registryFiles);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Each failing group overwrites result and nothing resets it, so a
                            // later success does not clear it.
                            result = Marshal.GetHRForException(ex);
                            mLog.LogError("BackupExcludedWatcherItems: Exception error backing up software registry files=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
                        }

                        try
                        {
                            foreach (string registryFiles in Directory.EnumerateFiles(destinationPath + "\\config", "system*"))
                            {
                                // replace the boot drive name to use with shadow copy
                                string filePath = mShadowPath + registryFiles.Remove(0, 3);
                                if (BackupFile(filePath, backupItem.mDestPath, pathPtr, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile system failed -> " + registryFiles);
                                    mFilesBackedUp++;
                                }
                                else
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile system Success -> " + registryFiles);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = Marshal.GetHRForException(ex);
                            mLog.LogError("BackupExcludedWatcherItems: Exception error backing up system registry files=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
                        }

                        try
                        {
                            foreach (string registryFiles in Directory.EnumerateFiles(destinationPath + "\\config", "default*"))
                            {
                                // replace the boot drive name to use with shadow copy
                                string filePath = mShadowPath + registryFiles.Remove(0, 3);
                                if (BackupFile(filePath, backupItem.mDestPath, pathPtr, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile DEFAULT failed -> " + registryFiles);
                                    mFilesBackedUp++;
                                }
                                else
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile DEFAULT Success -> " + registryFiles);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = Marshal.GetHRForException(ex);
                            mLog.LogError("BackupExcludedWatcherItems: Exception error backing up DEFAULT registry files=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
                        }

                        try
                        {
                            foreach (string registryFiles in Directory.EnumerateFiles(destinationPath + "\\config", "sam*"))
                            {
                                // replace the boot drive name to use with shadow copy
                                string filePath = mShadowPath + registryFiles.Remove(0, 3);
                                if (BackupFile(filePath, backupItem.mDestPath, pathPtr, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile sam failed -> " + registryFiles);
                                    mFilesBackedUp++;
                                }
                                else
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile sam Success -> " + registryFiles);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = Marshal.GetHRForException(ex);
                            mLog.LogError("BackupExcludedWatcherItems: Exception error backing up sam registry files=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
                        }

                        // Backup Classes file
                        try
                        {
                            // The profile paths belong to the account running this process, so
                            // only that account's hives are copied.
                            foreach (string profileFiles in Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\Windows", "UsrClass.dat*"))
                            {
                                // replace the boot drive name to use with shadow copy
                                string filePath = mShadowPath + profileFiles.Remove(0, 3);
                                if (BackupFile(filePath, backupItem.mDestPath, pathPtr, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile failed -> " + profileFiles);
                                    mFilesBackedUp++;
                                }
                                else
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile Success -> " + profileFiles);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = Marshal.GetHRForException(ex);
                            mLog.LogError("BackupExcludedWatcherItems: Exception error backing up profile files=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
                        }

                        // Backup profile hive file
                        try
                        {
                            foreach (string profileFiles in Directory.EnumerateFiles(GetSpecialFolderPath.GetProfileFolder(), "ntuser.dat*"))
                            {
                                // replace the boot drive name to use with shadow copy
                                string filePath = mShadowPath + profileFiles.Remove(0, 3);
                                if (BackupFile(filePath, backupItem.mDestPath, pathPtr, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile failed -> " + profileFiles);
                                    mFilesBackedUp++;
                                }
                                else
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile Success -> " + profileFiles);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = Marshal.GetHRForException(ex);
                            mLog.LogError("BackupExcludedWatcherItems: Exception error backing up ntuser files=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
                        }

                        // Backup database (*.db3) files
                        destinationPath = string.Empty;

                        try
                        {
                            // The app's own database files are taken from the folder of the entry
                            // assembly. Reading them through the shadow copy gives their state at
                            // the time of the snapshot.
                            foreach (string databaseFiles in Directory.EnumerateFiles(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "*.db3"))
                            {
                                // replace the boot drive name to use with shadow copy
                                destinationPath = mShadowPath + databaseFiles.Remove(0, 3);
                                if (BackupFile(destinationPath, backupItem.mDestPath, pathPtr, true, ref ignore, true) != Constants.ERROR_SUCCESS)
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile failed -> " + databaseFiles);
                                    mFilesBackedUp++;
                                }
                                else
                                {
                                    mLog.LogText("BackupExcludedWatcherItems: BackupFile Success -> " + databaseFiles);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            result = Marshal.GetHRForException(ex);
                            mLog.LogError("BackupExcludedWatcherItems: Exception error backing up app database files=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
                        }

                        // show last item if exit before the uiUpdateCnt counter goes to 0
                        mProgressUpdateCounter = ProgressFrequency - 1;
                        // destinationPath holds the last database path copied. With no .db3 files
                        // it stays empty, and the shown file name does not change.
                        CopyCallback(destinationPath, 0);
                        // Only the first matching item is processed.
                        break;
                    }
                }
               
            }
            catch (Exception ex)
            {
                result = Marshal.GetHRForException(ex);
                mLog.LogError("BackupExcludedWatcherItems: Exception error=" + result.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
            }

            return result;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        ///  <summary> Backup SQL item. </summary>
        ///
        /// <param name="msg"> [in,out] The message. </param>
        ///
        /// <returns> An int. </returns>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        private int BackupSqlItem(ref SQLiteFileItem msg)
        {
            // Handles one stored row. A row whose Dir flags mark a directory is scanned in full;
            // any other row is a single file. Path and BackupPath may carry a second path after
            // "?", which names a rename.
            string path = null;
            int result = Constants.ERROR_SUCCESS;

            try
            {
                // operate on file or directory path?
                if (mUseShadowCopy)
                {
                    // Example: in shadow mode, msg.Path "C:\Data\a.txt" becomes mShadowPath +
                    // "Data\a.txt". Any "?" suffix is still attached at this point.
                    path = mShadowPath + msg.Path.Remove(0, 3);
                }
                else
                {
                    path = msg.Path;
                }

                // backup directory item
                if ((msg.Dir & (int)DirectoryAttributes.Directory) == (int)DirectoryAttributes.Directory)
                {
                    string renameSource = string.Empty;
                    // Example: "C:\New?C:\Old" gives renameSource "C:\Old" and leaves msg.Path as
                    // "C:\New".
                    if (msg.Path.IndexOf("?") != -1)
                    {
                        renameSource = msg.Path.Substring(msg.Path.IndexOf("?") + 1);
                        msg.Path = msg.Path.Substring(0, msg.Path.IndexOf("?"));
                    }

                    // Existence is checked on the live path, even in shadow mode. A folder that is
                    // gone counts as success and nothing is logged.
                    if (Directory.Exists(msg.Path) == false)
                    {
                        return Constants.ERROR_SUCCESS;
                    }

                    // file specification in DB 
                    if ((msg.Dir & (int)DirectoryAttributes.FileSpecification) != (int)DirectoryAttributes.FileSpecification)
                    {
                        // Without the FileSpecification flag, the folder is first queued in the
                        // watcher database and its files are looked up there. If that lookup
                        // fails, the row ends as success without a scan.
                        int dirLength = 0;
                        // wait for queue to not get too large first
                        SQLiteFiles db = new SQLiteFiles(SqlDatabaseType.CollectedWatcher, mLog);
                        db.AccessDatabase(msg, DatabaseAccessType.Queued, ref dirLength, false);

                        if (db.FindFiles(msg.Path + Path.DirectorySeparatorChar, msg.SetGuid, msg.ItemNum, dirLength) != Constants.ERROR_SUCCESS)
                        {
                            return Constants.ERROR_SUCCESS;
                        }
                    }

                    // If has rename path, rename folder to new folder name.
                    if (renameSource != string.Empty)
                    {
                        string renameDest = msg.BackupPath.Substring(msg.BackupPath.IndexOf("?") + 1);
                        msg.BackupPath = msg.BackupPath.Substring(0, msg.BackupPath.IndexOf("?"));

                        // Rename directory if it exists from the rename source name
                        if (Directory.Exists(renameSource))
                        {
                            // When the old path exists, the move is all this row does: no scan and
                            // no history entry. When it does not exist, the row is scanned under
                            // its new name.
                            Directory.Move(renameSource, renameDest);
                            // return regardless of Move action success or failure
                            return Constants.ERROR_SUCCESS;
                        }
                    }

                    // BackupFullScanRecursive adds a separator to a source that has no wildcard
                    // and appends relative paths to the destination. That is why BackupPath gets
                    // exactly one trailing separator and Path gets none.
                    if (msg.BackupPath[msg.BackupPath.Length - 1] != Path.DirectorySeparatorChar)
                    {
                        msg.BackupPath = msg.BackupPath + Path.DirectorySeparatorChar;
                    }
                    if (msg.Path[msg.Path.Length - 1] == Path.DirectorySeparatorChar)
                    {
                        msg.Path = msg.Path.Substring(0, msg.Path.Length - 1);
                    }

                    mLog.LogText("BackupSqlItem: BackupExcludedWatcherItems -> Destination path=" + mDestPath + " Source path=" + path);

                    // don't allow root directory volume backups
                    if (msg.Path.Length < 4)
                    {
                        // A length under 4 means a bare drive root such as "C:" or "C:\". Whole
                        // volumes are never scanned from a row.
                        mLog.LogText("BackupSqlItem: BackupExcludedWatcherItems -> Skipped");
                        return Constants.ERROR_SUCCESS;
                    }

                    // Runs on live paths, not the shadow copy. firstPass makes sure the folder is
                    // created even when it holds no files.
                    result = BackupFullScanRecursive(msg.Path, msg.BackupPath, msg.SetGuid, msg.ItemNum, true, true, false);

                    // mBytesBackedUp accumulates over the whole run, so this is the total so far,
                    // not this folder's share.
                    msg.Size = mBytesBackedUp;
                    msg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();

                    // write directory item to history log
                    SQLiteFiles db1 = new SQLiteFiles(SqlDatabaseType.History, mLog);
                    // Directory rows go to history with Ignore, while file rows use Insert.
                    // Directory rows do not touch the per-item counters.
                    db1.AccessDatabase(msg, DatabaseAccessType.Ignore);


                }
                // backup file item
                else if ((msg.Dir & (int)DirectoryAttributes.Directory) == 0)
                {
                    string renameSource = string.Empty;
                    // For files, path becomes the path before "?", in the shadow copy in shadow mode.
                    // If the old file still exists, it is moved to the name after "?" in
                    // BackupPath, and the row ends there.
                    if (msg.Path.IndexOf("?") != -1)
                    {
                        // split strings
                        renameSource = msg.Path.Substring(msg.Path.IndexOf("?") + 1);
                        path = path.Substring(0, path.IndexOf("?"));

                        // Rename file if it exists from the rename source name
                        if (File.Exists(renameSource))
                        {
                            Alphaleonis.Win32.Filesystem.File.Move(renameSource, msg.BackupPath.Substring(msg.BackupPath.IndexOf("?") + 1));
                            // return regardless of Move action success or failure
                            return Constants.ERROR_SUCCESS;
                        }

                        // don't include the rename destination in the destination path
                        msg.BackupPath = msg.BackupPath.Split('?')[0];
                    }

                    // A file that is gone since it was recorded is skipped with success and no log
                    // entry.
                    if (File.Exists(path) == false)
                    {
                        return Constants.ERROR_SUCCESS;
                    }

                    ulong fileSize = 0L;

                    // Meaning of the BackupSymbolicLink result: 0 means the link was handled as a
                    // folder, and the row ends without being counted. -1 becomes
                    // ERROR_CANT_ACCESS_FILE. Any other value counts as a copied file, with its
                    // size taken from FileInfo.
                    if ((File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
                    {
                        // transmit backup file symbolic link & file; the link is placed by its
                        // live path ("C:\..."), as the shadow path has no drive root to strip
                        result = BackupData.Inst.BackupSymbolicLink(mUseShadowCopy ? msg.Path.Split('?')[0] : path, mDestPath, false, mLog);

                        if (result == Constants.ERROR_SUCCESS)
                        {
                            // the symbolic link is a folder
                            return Constants.ERROR_SUCCESS;
                        }
                        if (result == -1)
                        {
                            result = ERROR_CANT_ACCESS_FILE;
                        }
                        else
                        {
                            mFilesBackedUp++;
                            result = Constants.ERROR_SUCCESS;
                            FileInfo reFi = new FileInfo(path);
                            msg.Size = (ulong)reFi.Length;
                        }

                    }
                    else
                    {
                        // A size already stored in the row is kept. Otherwise the size read by the
                        // copy is used.
                        result = BackupFile(path, mDestPath, mPathPtr, true, ref fileSize, false, mFileVersionMethod);
                        if (msg.Size == 0)
                            msg.Size = fileSize;
                    }

                    msg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();

                    // write file item to history log
                    if (result == Constants.ERROR_SUCCESS)
                    {
                        mLog.LogText("BackupSqlItem: Success -> Destination path=" + mDestPath + " source path=" + path);
                        SQLiteFiles db = new SQLiteFiles(SqlDatabaseType.History, mLog);
                        db.AccessDatabase(msg, DatabaseAccessType.Insert);
                    }

                    // write file item to CollectedErrors log
                    else
                    {
                        // stop on user cancel
                        if (result == Constants.ERROR_CANCELLED)
                            return result;

                        // A cancelled copy has returned above, so it is neither logged nor
                        // counted.
                        if (Logging.IsDetailedLogging)
                        {
                            if (mUseShadowCopy)
                            {
                                mLog.LogText("BackupSqlItem: Shadow copy failure -> Destination path=" + mDestPath + " source path=" + path);
                            }
                            else
                            {
                                mLog.LogText("BackupSqlItem: Non-Shadow copy failure -> Destination path=" + mDestPath + " source path=" + path);
                            }
                        }
                        // Only shadow-mode failures add to mFilesBackedUp and to the per-item
                        // error counters. Plain failures are only written to CollectedErrors.
                        if (mUseShadowCopy)
                        {
                            mFilesBackedUp++;
                        }

                        if (msg.Size == 0)
                        {
                            try
                            {
                                FileInfo reFi = new FileInfo(path);
                                msg.Size = (ulong)reFi.Length;
                            }
                            catch (Exception) { }
                        }

                        // Failures go to CollectedErrors or CollectedErrorsShadow depending on the
                        // mode, with the Win32 code stored in Result.
                        if (mUseShadowCopy == false)
                        {
                            msg.Result = result;
                            SQLiteFiles db = new SQLiteFiles(SqlDatabaseType.CollectedErrors, mLog);
                            db.AccessDatabase(msg, DatabaseAccessType.Error);
                        }
                        else
                        {
                            msg.Result = result;
                            SQLiteFiles db = new SQLiteFiles(SqlDatabaseType.CollectedErrorsShadow, mLog);
                            db.AccessDatabase(msg, DatabaseAccessType.Error);

                            mListFileErrors++;
                            mListByteErrors = mListByteErrors + msg.Size;
                        }
                    }

                    // Every file row that was not cancelled adds to the per-item file and byte
                    // totals, whether it succeeded or failed.
                    mListBytesBackedUp = mListBytesBackedUp + msg.Size;
                    mListFilesBackedUp++;

                }

            }
            catch (Exception ex)
            {
                mLog.LogError("BackupSqlItem Exception: " + result.ToString() + " for path: " + path);
                result = Marshal.GetHRForException(ex);
            }

            return result;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Create missing destination folders. </summary>
        ///
        /// <param name="sourceFolder"> The source folder. </param>
        /// <param name="destFolder">   The destination folder. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public void CreateMissingFolders(string sourceFolder, string destFolder)
        {
            // Works on the parent folders of the two paths given. For system backups it also
            // copies attributes, 8.3 names and security from the source. Every failure is logged,
            // never thrown.
            try
            {
                // Example: "C:\A\B\f.txt" and "E:\Bk\A\B\f.txt" become "C:\A\B" and "E:\Bk\A\B". A
                // path that ends in a separator, such as "C:\A\B\", loses only that separator.
                int cdEnding = sourceFolder.LastIndexOf(Path.DirectorySeparatorChar);
                if (cdEnding != -1)
                    sourceFolder = sourceFolder.Substring(0, cdEnding);

                // A destination with no separator left means the recursion has climbed past its
                // root, so it stops here.
                cdEnding = destFolder.LastIndexOf(Path.DirectorySeparatorChar);
                if (cdEnding != -1)
                    destFolder = destFolder.Substring(0, cdEnding);
                else
                    // This condition occurs when the Source folder in being copied is the root folder
                    // Explodes root drive, aka recursion out of control
                    return;

                // recurse to last folder if destFolder doesn't have it
                if (Directory.Exists(destFolder + Path.DirectorySeparatorChar) == false)
                {
                    // recurse this function to ensure all the paths to CreateDirectory are long format
                    CreateMissingFolders(sourceFolder, destFolder);

                    // The recursive call above creates missing ancestors first. Folders are
                    // therefore made top down, and each one takes the attributes of its own source
                    // folder.
                    try
                    {
                        // Non-system backups get plain folders. Only system backups copy the
                        // source folder's attributes.
                        var attributes = mSystemBackup ? (new DirectoryInfo(sourceFolder)).Attributes : System.IO.FileAttributes.Normal;

                        FileSystemInfo fi = Directory.CreateDirectory(destFolder);
                        fi.Attributes = attributes;

                        // windows copies the file to an unencrypted folder so skip the encrypted attribute
                        // Don't compress on mirror files since the files transfers are uncompressed and don't save space
                        if ((attributes & System.IO.FileAttributes.Encrypted) == System.IO.FileAttributes.Encrypted)
                        {
                            // Encrypted is tested first. NTFS does not allow a folder to be both
                            // encrypted and compressed, so at most one of these applies.
                            Directory.Encrypt(destFolder);
                        }
                        else if ((attributes & System.IO.FileAttributes.Compressed) == System.IO.FileAttributes.Compressed)
                        {
                            Directory.Compress(destFolder);
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("CreateMissingFolders CreateDirectory exception error= " + ex.Message + " for folder: " + sourceFolder);
                    }

                    // Need to check if the path exceeds 8.3 naming requirements, or has 8.3 inside it.
                    // generate the short form of the source and destination paths to see if they both match.
                    // Mherefore no need to set short name.
                    if (mSystemBackup)
                    {
                        string lastDestDir = Path.GetFileName(destFolder);
                        // Only names that cannot already be valid 8.3 names get a short name:
                        // longer than 12 characters, or longer than 8 with no dot. Example:
                        // "Program Files" (13 characters) qualifies; "Data.bak" does not.
                        if (lastDestDir.Length > 12 || (lastDestDir.Length > 8 && !lastDestDir.Contains(".")))
                        {
                            // GetShortPathName returns the number of characters copied, or 0 on
                            // failure, which gives an empty name. One buffer serves both calls
                            // because each string is copied out before the next call.
                            char[] shortPathBuffer = new char[300];

                            // Preferred way of retrieving 8.3 file name used by system
                            uint shortBufferPathLength = NativeMethods.GetShortPathName(sourceFolder, shortPathBuffer, 300);
                            string shortSrcPath = new string(shortPathBuffer, 0, (int)shortBufferPathLength);

                            // can only reuse because is char by char copy
                            uint destBufferPathLength = NativeMethods.GetShortPathName(destFolder, shortPathBuffer, 300);
                            string shortDestPath = new string(shortPathBuffer, 0, (int)destBufferPathLength);

                            if (Path.GetFileName(shortSrcPath).Equals(Path.GetFileName(shortDestPath)) == false)
                            {
                                // Use the systems suggestion for the long path to 8.3 alternate
                                using (SafeFileHandle sf = NativeMethods.CreateFile(destFolder, NativeMethods.FileAccessAPI.GenericAll, System.IO.FileShare.None, IntPtr.Zero, System.IO.FileMode.Open, NativeMethods.FileFlags.BackupSemantics | NativeMethods.FileFlags.Directory, IntPtr.Zero))
                                {
                                    // SetFileShortName needs a handle to the folder itself.
                                    // BackupSemantics is what lets CreateFile open a directory.
                                    if (!sf.IsInvalid)
                                    {
                                        if (NativeMethods.SetFileShortName(sf, Path.GetFileName(shortSrcPath)) == false)
                                        {
                                            mLog.LogText("CreateMissingFolders SetFileShortName error=" + Marshal.GetLastWin32Error().ToString() + " " + destFolder);
                                        }
                                    }
                                }
                            }

                        }

                        // sourceFolder has no trailing separator here, so a drive root appears as
                        // "C:" and fails this test.
                        if (sourceFolder.Length > 3)    // don't do drive roots
                        {
                            // Set when the source folder has at least one inherited access rule.
                            // Explicit rules are not counted, since GetAccessRules is called with
                            // includeExplicit false.
                            bool hasAdministratorsSID = false;

                            // do owner/users/permissions
                            try
                            {
                                // The SID code is problematic so just use a flag for its inclusion
                                DirectorySecurity dsec = (new DirectoryInfo(sourceFolder)).GetAccessControl();
                                // Try to get only the adminsistrator's SID attribute first
                                if (dsec.GetAccessRules(false, true, typeof(SecurityIdentifier)).Count > 0)
                                    hasAdministratorsSID = true;
                            }
                            catch (Exception ex)
                            {
                                mLog.LogText("CreateMissingFolders: Security section exception error= " + ex.Message + " for folder: " + sourceFolder);
                            }

                            if (mSystemBackup)
                            {
                                NativeMethods.SET_FOLDER_PERMISSIONS(sourceFolder, destFolder, OSVersionInfo.IsWinXp32or64, hasAdministratorsSID);
                            }

                        }
                    }

                    // Counted for every folder found missing, even when creating it failed.
                    mFolderTotal++;
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("CreateMissingFolders: Exception error= " + ex.Message + " for folder: " + sourceFolder);
            }


        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Backup folder full scan. </summary>
        ///
        /// <param name="jobGuid">   The job unique identifier. </param>
        /// <param name="fileTotal">   [in,out] The file total. </param>
        /// <param name="byteTotal">   [in,out] The byte total. </param>
        /// <param name="folderTotal">          [in,out] Total number of folders. </param>
        ///
        /// <returns>   An int. </returns>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public int BackupFolderFullScan(Guid jobGuid, ref uint fileTotal, ref ulong byteTotal, ref uint folderTotal)
        {
            // Walks every job item on live paths. The counters restart at zero, and the ref totals
            // are overwritten with this run's values rather than added to.
            int result = Constants.ERROR_SUCCESS;
            int missingDriveError = 0;
            int diskFullError = 0;

            mFilesBackedUp = 0;
            mBytesBackedUp = 0;
            mFolderTotal = 0;

            mLog.LogText("BackupFolderFullScan: Read queue enabled=" + (BackupConfig.Instance.ConfigBackupReadQueueEnabled ? "YES" : "NO"));
            mLog.LogText("BackupFolderFullScan: Read queue size=" + BackupConfig.Instance.ConfigBackupReadQueueLimit.ToString());
            mLog.LogText("BackupFolderFullScan: Read queue buffer size=" + BackupConfig.Instance.ConfigBackupReadQueueBufSize.ToString());

            // The writer task has the same lifetime as in BackupSqlList: the queue is completed,
            // the task waited for, then both are dropped.
            mBackupItemMgr = new FileBackupItemManager(mLog);
            mBackupItemMgr.mBackupQueueFileCallback = BackupData.Inst.BackupQueueFile;
            Task q = mBackupItemMgr.LaunchWriteThread(true);

            try
            {
                // determine if the volume has enough free space
                CalculateVolumeCapacities(jobGuid);

                // Check for excluded paths
                try
                {
                    // exclude system path of the system drive
                    // get exclusions
                    if (Logging.IsDetailedLogging && mBackupConfig[jobGuid].Exclusions != null)
                    {
                        foreach (DictionaryEntry item in mBackupConfig[jobGuid].Exclusions.mExclusionsHash)
                        {
                            mLog.LogText("BackupFolderFullScan: Exclusion path=" + item.Key);
                        }
                    }
                    // when null or count is 0 then set backup exclusions to false.
                    mCheckExclusions = (mBackupConfig[jobGuid].Exclusions == null || mBackupConfig[jobGuid].Exclusions.mExclusionsHash.Count == 0) ? false : true;
                }
                catch (Exception ex)
                {
                    mLog.LogError("BackupFolderFullScan: Exclusion list exception=" + ex.Message);
                }

                // Determine if system backup or not.
                mSystemBackup = BackupConfig.Instance[jobGuid].Schedule.IsSystemBackup;

                if (mSystemBackup)
                    mFileVersionDb = null;
                else
                    mFileVersionDb = new SQLiteFileVersions(((ShortGuid)jobGuid).ToString(), false, mLog);

                mFileVersionMethod = mSystemBackup ? null : new FileVersionDelegate(mFileVersionDb.AccessVersions);

                // for the update version check
                JobData backupItem = BackupConfig.Instance[jobGuid];
                for (int i = 0; i < backupItem.numItems; i++)
                {
                    // increment the current job count
                    mCurrentJobItem = i;

                    // Sources are stored with a trailing file specification, such as "C:\Data\*".
                    // A source without "*" that names an existing file is copied on its own.
                    string destFolder = backupItem.ItemArray[i].mDestPath;
                    string sourceFolder = backupItem.ItemArray[i].mSourcePath;

                    // Backup an individual file
                    if (sourceFolder.LastIndexOf("*") == -1 && File.Exists(sourceFolder))
                    {
                        try
                        {
                            ulong fileSize = 0;
                            // Single files skip the drive-letter check below. Failures other than
                            // cancel are logged to CollectedErrors, and the loop moves on.
                            int fileResult = BackupFile(sourceFolder, destFolder, 3, true, ref fileSize, false, mFileVersionMethod);
                            if (fileResult != Constants.ERROR_SUCCESS)
                            {
                                if (fileResult == Constants.ERROR_CANCELLED)
                                    break;                  // user cancelled

                                // write file item to CollectedErrors log
                                if (fileSize == 0)
                                {
                                    FileInfo reFi = new FileInfo(sourceFolder);
                                    fileSize = (ulong)reFi.Length;
                                }

                                string dateTime = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString();

                                SQLiteFileItem individualFileItem1 = new SQLiteFileItem(null, sourceFolder, 0, destFolder, dateTime, fileSize, jobGuid, i, mSystemBackup, fileResult);

                                // write shadow copy or non-shadow copy fail as error, regardless of disk full or not.
                                // write file item to CollectedErrors log
                                SQLiteFiles db1 = new SQLiteFiles(SqlDatabaseType.CollectedErrors, mLog);
                                db1.AccessDatabase(individualFileItem1, DatabaseAccessType.Error, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            mLog.LogError("BackupFolderFullScan: Individual file backup exception=" + ex.Message);
                        }

                        // start next job item scan
                        continue;

                    }

                    // Drops the last component: "C:\Data\*" becomes "C:\Data", and "C:\*" becomes
                    // "C:".
                    sourceFolder = sourceFolder.Remove(sourceFolder.LastIndexOf(Path.DirectorySeparatorChar), sourceFolder.Length - sourceFolder.LastIndexOf(Path.DirectorySeparatorChar));

                    // Check for missing JobItem drives
                    if (backupItem.ItemArray[i].IsLetterAssignedToTarget == false)
                    {
                        mLog.LogText("BackupFolderFullScan: Job item #" + i.ToString() + " has no drive letter -> " + destFolder);
                        // Only a missing target for a Windows-drive item is reported; other items
                        // are skipped quietly.
                        if (sourceFolder[0] == GetSpecialFolderPath.GetWindowsFolder()[0])
                            missingDriveError = ERROR_SYSTEM_DRIVE_MISSING;
                        continue;
                    }

                    try
                    {
                        if (mCheckExclusions)
                        {
                            // The trim above leaves a root as "C:", so the separator is added back
                            // to give "C:\". The path is uppercased, as the file checks in
                            // BackupFullScanRecursive also pass uppercase paths.
                            string logDir = sourceFolder.Length < 3 ? sourceFolder.ToUpper() + Path.DirectorySeparatorChar : sourceFolder.ToUpper();

                            // Catch and exclude full root drive exclusions, i.e. C:\, C:\*, *.*, *
                            mBackupConfig[jobGuid].Exclusions.mJes = null;
                            // mJes is cleared first because LookupExclusion sets it when
                            // root-level rules exist. BackupFullScanRecursive runs per-file checks
                            // only when mJes is not null. A true result means a rule covers the
                            // whole item, and the item is skipped.
                            if (mBackupConfig[jobGuid].Exclusions.LookupExclusion("%^&#$", logDir + "%^&#$", false, true) == true)
                            {
                                mLog.LogText("BackupFolderFullScan: Exclusion item set for the entire backup item");
                                continue;
                            }
                            if (mBackupConfig[jobGuid].Exclusions.mJes == null)
                            {
                                mLog.LogText("BackupFolderFullScan: No root exclusions for " + sourceFolder + Path.DirectorySeparatorChar);
                            }
                            else
                            {
                                mLog.LogText("BackupFolderFullScan: Root exclusions for " + sourceFolder + Path.DirectorySeparatorChar);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("BackupFolderFullScan: Root folder exclusion check exception=" + ex.Message);
                    }

                    //Copy ACL and ownership of the source to the destination
                    if (mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                    {
                        try
                        {
                            // CreateMissingFolders skips drive roots, so for system backups the
                            // root folder's ACL and owner are copied here.
                            NativeMethods.SET_FOLDER_PERMISSIONS(sourceFolder + @"\", destFolder + @"\", OSVersionInfo.IsWinXp32or64, false);
                        }
                        catch (Exception ex)
                        {
                            mLog.LogError("BackupFolderFullScan: Set system backup root folder security exception=" + ex.Message);
                        }
                    }

                    // recursive backup
                    try
                    {
                        mLog.LogText("BackupFolderFullScan: BackupFullScanRecursive = " + sourceFolder + " -> " + destFolder);

                        // Add trailing slash to Volume directory if it doesn't exist
                        // find out if directory, or volume name and add/fix trailing slash if needed
                        destFolder = destFolder[destFolder.Length - 1] == Path.DirectorySeparatorChar ? destFolder : destFolder + Path.DirectorySeparatorChar;
                        // firstPass creates the item's top destination folder even when it holds
                        // no files, and recurse walks every subfolder.
                        result = BackupFullScanRecursive(sourceFolder, destFolder, jobGuid, i, false, true, false);

                        // Abort further processing on User cancel
                        // or if disk full
                        if (result == Constants.ERROR_CANCELLED)
                        {
                            mLog.LogText("BackupFolderFullScan: BackupFullScanRecursive -> Cancelled by user");
                            break; // out of for-loop
                        }

                        if (result == ERROR_DISK_FULL)
                        {
                            mLog.LogText("BackupFolderFullScan: BackupFullScanRecursive -> Disk Full Error! for drive " + destFolder);

                            // A full disk on a Windows-drive item is kept for the final result.
                            // For other drives it is cleared and the next item runs. The loop does
                            // not break in either case.
                            if (GetSpecialFolderPath.GetWindowsFolder()[0] == sourceFolder[0])
                            {
                                diskFullError = ERROR_DISK_FULL;
                            }
                            else
                            {
                                // continue with backing up more items
                                result = Constants.ERROR_SUCCESS;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("BackupFolderFullScan: BackupFullScanRecursive exception=" + ex.Message);
                    }

                    try
                    {
                        // Desktop links are copied only after a successful scan, only for a system
                        // backup whose source is on the desktop's drive, and only when
                        // copyDesktopLinks is on.
                        if (result == Constants.ERROR_SUCCESS)
                        {
                            // check if this is the same drive the OS is on
                            // else only copy links to items setup in the app
                            string desktopPath = GetDesktopFolder();
                            if (char.ToUpper(desktopPath[0]) == char.ToUpper(sourceFolder[0]) && mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                            {
                                // process desktop links toggle
                                if (mBackupConfig[jobGuid].copyDesktopLinks)
                                {
                                    // Exclusions are turned off for the links and restored
                                    // afterwards. firstPass true and recurse false copy just the
                                    // top-level *.lnk files.
                                    bool orig = mCheckExclusions;
                                    mCheckExclusions = false;

                                    result = BackupFullScanRecursive(desktopPath + @"\*.lnk", destFolder, jobGuid, i, true, false, false);

                                    mCheckExclusions = orig;
                                    mLog.LogText("BackupFolderFullScan: Desktop link transfer completed");
                                }
                                else
                                {
                                    mLog.LogText("BackupFolderFullScan: Desktop link transfer turned OFF");
                                }
                            }
                            else
                            {
                                mLog.LogText("BackupFolderFullScan: Desktop link transfer skipped");
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        mLog.LogError("BackupFolderFullScan: Copy desktop links exception=" + ex.Message);
                    }

                }

                try
                {
                    // show last item if exit before the uiUpdateCnt counter goes to 0
                    mProgressUpdateCounter = ProgressFrequency - 1;
                    // Progress shows the last item's destination. With no items the index is -1,
                    // and the exception is caught and logged.
                    CopyCallback(backupItem.ItemArray[backupItem.numItems - 1].mDestPath, 0);
                }
                catch (Exception ex)
                {
                    mLog.LogError("BackupFolderFullScan: CopyCallback exception=" + ex.Message + "");
                }

                // call total counters
                fileTotal = mFilesBackedUp;
                byteTotal = mBytesBackedUp;
                folderTotal = mFolderTotal;
            }
            catch (Exception ex)
            {
                mLog.LogError("BackupFolderFullScan: Exception=" + ex.Message + "");
            }
            finally
            {
                mSystemBackup = false;
                mFileVersionDb = null;
                mFileVersionMethod = null;

                // end write thread after all processing is completed
                if (q != null)
                {
                    // completed adding transmit transfer nodes    
                    mBackupItemMgr.mBackupItemQueue.Complete = true;
                    q.Wait();
                    mBackupItemMgr.mBackupItemQueue = null;
                    mBackupItemMgr =null;
                    BackupData.Inst.mBufferPool = null;
                    BackupData.Inst = null;
                }
            }

            if (result == Constants.ERROR_SUCCESS)
            {
                if (missingDriveError != 0)
                {
                    result = missingDriveError;
                }
                else if (diskFullError != 0)
                {
                    result = diskFullError;
                }
            }

            return result;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Backup the directory in the background. </summary>
        ///
        /// <param name="sourcePath">   Full pathname of the source file. </param>
        /// <param name="destFolder">   Pathname of the destination folder. </param>
        /// <param name="jobGuid">      The job unique identifier. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public int BackupFullScanRecursive(string sourcePath, string destFolder, Guid jobGuid, int jobItem, bool firstPass, bool recurse, bool noQueue)
        {
            // Copies one folder and, when recurse is set, all of its subfolders. sourcePath must
            // start with a three-character drive root, because that many characters are removed to
            // build destination paths. Only success, cancel or disk full is returned; other errors
            // are logged and the walk goes on.
            int result = Constants.ERROR_SUCCESS;

            // add the default wildcard in case there is no file specification
            string filePathSpecification = "*.*";

            // files in directory have a specification wildcard
            if (sourcePath.LastIndexOf('*') == -1)
            {
                // Without a wildcard the path is a folder, and every file in it is matched.
                sourcePath += Path.DirectorySeparatorChar;
            }
            else
            {
                // Example: "C:\Users\a\Desktop\*.lnk" is split into "C:\Users\a\Desktop\" and
                // "*.lnk".
                filePathSpecification = sourcePath.Substring(sourcePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                sourcePath = sourcePath.Substring(0, sourcePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }


            // Per-file exclusion checks need the root rules found earlier (mJes). The subfolder
            // checks below need only mCheckExclusions.
            try
            {
                if (firstPass == true)
                {
                    // Example: destFolder "E:\Bk\" and sourcePath "C:\Data\" give "E:\Bk\Data\".
                    string newDestFolder = destFolder + sourcePath.Remove(0, 3);
                    CreateMissingFolders(sourcePath, newDestFolder);
                }

                // Avoid excluded folders
                bool mCheckExclude = mCheckExclusions && (mBackupConfig[jobGuid].Exclusions.mJes != null);

                // Create DirectoryInfo object
                DirectoryInfo di = new DirectoryInfo(sourcePath);
                // nofiles stays true when every file was excluded or was a symbolic link and no
                // subfolder was entered. In that case the folder is created explicitly below.
                bool nofiles = true;
                int id = 0;

                // Enumerate files of source directory and backup using long file paths
                foreach (FileInfo fi in di.EnumerateFiles(filePathSpecification, System.IO.SearchOption.TopDirectoryOnly))
                {
                    // An error inside the exclusion check is logged, and the file is still copied.
                    try
                    {
                        if (mCheckExclude)
                        {
                            // determine exclusion
                            if (mBackupConfig[jobGuid].Exclusions.mJes.mExcludeLookup(fi.FullName.ToUpper(), mBackupConfig[jobGuid].Exclusions.mJes.mExclusionFile) == true)
                            {
                                mLog.LogText("BackupFullScanRecursive: File Exclusion -> " + fi.FullName);
                                continue;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("BackupFullScanRecursive File exclusion exception: " + ex.Message + "error = " + Marshal.GetHRForException(ex).ToString() + " for path: " + sourcePath);
                    }

                    // Source file attributes
                    if ((fi.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
                    {
                        // transmit backup file symbolic link & file
                        BackupData.Inst.BackupSymbolicLink(fi.FullName, destFolder, false, mLog);
                        // Symbolic links are counted whatever BackupSymbolicLink returns, and they
                        // do not advance id.
                        mFilesBackedUp++;
                        continue;
                    }

                    // id numbers the regular files. Only the first one makes BackupFile check the
                    // destination folder, which is then in place for the rest.
                    id++;
                    string sourceFilePath = sourcePath + Path.GetFileName(fi.FullName);
                    ulong size = 0L;

                    // Offset 3 strips the drive root; the full scan always reads live paths.
                    int fileResult = BackupFile(sourceFilePath, destFolder, 3, (id == 1), ref size, noQueue, mFileVersionMethod);

                    nofiles = false;
                    if (fileResult == Constants.ERROR_SUCCESS)
                        continue;

                    // Cancel and disk full leave at once and pass up through every recursion
                    // level. Any other failure is recorded, and the next file follows.
                    if (fileResult == Constants.ERROR_CANCELLED || fileResult == ERROR_DISK_FULL)
                    {
                        mLog.LogError("BackupFullScanRecursive Cancelling backup -> " + (fileResult == Constants.ERROR_CANCELLED ? "User Cancelled" : "Drive Full Error"));
                        return fileResult;
                    }

                    // write file item to CollectedErrors log that were not caught in CopyFileTransacted 
                    // like non-shadow copy files below the watch folder
                    if (size == 0)
                    {
                        // When the copy reported no size, the live file is measured for the error
                        // record.
                        FileInfo reFi = new FileInfo(fi.FullName);
                        size = (ulong)reFi.Length;
                    }

                    string dateTime = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString();

                    SQLiteFileItem dbMessage = new SQLiteFileItem(null, sourceFilePath, 0, destFolder, dateTime, size, jobGuid, jobItem, mSystemBackup, fileResult);

                    // Send to SQL for errors here!!! write to file and should send a flag that we are doing a full scan
                    // If importing the data into tblQueuedShadowFiles and dir needs a file spec do it here.
                    // so we don't read in the db again.
                    SQLiteFiles db1 = new SQLiteFiles(SqlDatabaseType.CollectedErrors, mLog);

                    db1.AccessDatabase(dbMessage, DatabaseAccessType.Error, false);
                }

                if (recurse)
                {
                    // loop foreach folder/subfolder in the root folder
                    foreach (DirectoryInfo sourceSubDir in di.EnumerateDirectories())
                    {

                        // Subfolders are matched both by name and by full path with a trailing
                        // separator. An error in the check is logged, and the folder is still
                        // scanned.
                        try
                        {
                            if (mCheckExclusions)
                            {
                                // determine exclusion
                                if (mBackupConfig[jobGuid].Exclusions.LookupExclusion(Path.GetFileName(sourceSubDir.FullName), sourceSubDir.FullName + Path.DirectorySeparatorChar, false, true))
                                {
                                    mLog.LogText("BackupFullScanRecursive: Folder Exclusion -> " + sourceSubDir.FullName);
                                    continue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            mLog.LogError("BackupFullScanRecursive: Folder exclusion exception: " + ex.Message + "error = " + Marshal.GetHRForException(ex).ToString() + " for path: " + sourcePath);
                        }


                        // check for mount point reparse points
                        if ((sourceSubDir.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
                        {
                            // For a folder reparse point, a result of 1 means it is walked like a
                            // plain folder. Any other result means BackupSymbolicLink has dealt
                            // with it, and it is skipped.
                            int linkResult = BackupData.Inst.BackupSymbolicLink(sourceSubDir.FullName, destFolder, true, mLog);
                            // Was the reparse point a mount point, if not then process reparse point like a folder, if it is a mount point exit
                            if (linkResult != 1)
                                continue;
                        }

                        // Entering a subfolder counts as content, because the copies made there
                        // create this folder as an ancestor.
                        nofiles = false;
                        result = BackupFullScanRecursive(sourceSubDir.FullName, destFolder, jobGuid, jobItem, false, recurse, noQueue);
                        // Abort further processing on User cancel
                        // don't skip error, only when true
                        if (result != Constants.ERROR_SUCCESS)
                            return result;
                    }

                    // even though there are no files in this folder, it could have sub folders with files, so create all in this folder
                    if (nofiles == true)
                    {
                        // Create any missing Destination folders
                        string newdestFolder = destFolder + sourcePath.Remove(0, 3);
                        // A folder with no copied file and no entered subfolder is still created,
                        // so empty folders appear in the backup.
                        CreateMissingFolders(sourcePath, newdestFolder);
                    }
                }
                else
                {
                    // Create any missing Destination folders
                    string newdestFolder = destFolder + sourcePath.Remove(0, 3);
                    // Without recursion the folder is always created, even when files were copied.
                    CreateMissingFolders(sourcePath, newdestFolder);
                }

            }
            catch (Exception ex)
            {
                mLog.LogError("BackupFullScanRecursive: Exception=" + ex.Message + ", error=" + Marshal.GetHRForException(ex).ToString() + ", for path: " + sourcePath);
            }

            // Errors other than cancel or disk full never reach the caller. Unreadable folders are
            // logged and skipped.
            return Constants.ERROR_SUCCESS;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Transfer a special item. </summary>
        ///
        /// <param name="specialFolderSource">  Source for the special folder. </param>
        /// <param name="backupItem">           The backup item. </param>
        /// <param name="folder">               True to folder. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        private void TransferSpecialItem(string specialFolderSource, Guid jobGuid, bool folder)
        {
            // Copies one special file, or creates one folder, on the target drive of a matching
            // job item. The destination is the target's drive root, not the item's destination
            // folder. Example: "C:\Users\a\Documents\desktop.ini" with an item on "E:\Bk" goes to
            // "E:\Users\a\Documents\desktop.ini".
            if (folder || File.Exists(specialFolderSource))
            {
                foreach (var backupItem in BackupConfig.Instance.GetBackupJobItems(jobGuid))
                {
                    // Items match on the source drive letter only. File mode stops after the first
                    // match; folder mode handles every match.
                    if (backupItem.mSourcePath[0] == specialFolderSource[0])
                    {
                        // create folder in  root drive of desired position, everything on the drive if folder is true
                        if (folder)
                        {
                            // CreateMissingFolders works on the parent, so the last component is
                            // dropped. "...\Logs\TEST" creates "...\Logs" on the target.
                            CreateMissingFolders(specialFolderSource, backupItem.mDestPath[0].ToString() + specialFolderSource.Substring(1));
                        }
                        else // just transfer the file.
                        {
                            ulong size = 0;
                            CreateMissingFolders(specialFolderSource, backupItem.mDestPath[0].ToString() + specialFolderSource.Substring(1));

                            // A destination of "E:\" with offset 3 rebuilds the full path under
                            // the target root. This copy bypasses the read queue.
                            int fileResult = BackupFile(specialFolderSource, backupItem.mDestPath[0].ToString() + @":\", 3, true, ref size, true);
                            if (fileResult != Constants.ERROR_SUCCESS)
                            {
                                // write file item to CollectedErrors log
                                if (size == 0)
                                {
                                    FileInfo reFi = new FileInfo(specialFolderSource);
                                    size = (ulong)reFi.Length;
                                }

                                string dateTime = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString();

                                SQLiteFileItem desktopIniFile = new SQLiteFileItem(null, specialFolderSource, 0, backupItem.mDestPath[0].ToString() + @":\", dateTime, size, jobGuid, backupItem.mItemNum, true, fileResult);
                                SQLiteFiles db1 = new SQLiteFiles(SqlDatabaseType.CollectedErrors, mLog);
                                db1.AccessDatabase(desktopIniFile, DatabaseAccessType.Error, false);
                            }
                            else
                            {
                                mLog.LogText("TransferSpecialItem: " + backupItem.mDestPath[0].ToString() + specialFolderSource.Substring(1));
                            }

                            return;
                        }
                    }
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Check special folders. </summary>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public void CheckSpecialFolders(Guid jobGuid)
        {
            // Copies the desktop.ini of each standard user folder, then creates the app's Logs
            // folder on the target. Documents, Desktop, Music and Pictures go straight to
            // TransferSpecialItem, which skips a missing file. Videos and Downloads are first
            // checked as folders.
            try
            {
                mLog.LogText("CheckSpecialFolders: Entry");
                // MyDocumets folder
                // \Users\<user name>\Documents\desktop.ini
                TransferSpecialItem(GetDocumentsFolder() + @"\desktop.ini", jobGuid, false);

                // Desktop folder 
                // \Users\<user name>\Desktop\desktop.ini
                TransferSpecialItem(GetDesktopFolder() + @"\desktop.ini", jobGuid, false);

                // Music Library folder
                // \Users\<user name>\Music\desktop.ini
                TransferSpecialItem(GetMusicFolder() + @"\desktop.ini", jobGuid, false);

                // Picture Library folder
                // \Users\<user name>\Pictures\desktop.ini
                TransferSpecialItem(GetPicturesFolder() + @"\desktop.ini", jobGuid, false);

                // Video Library folder if it exists
                // \Users\<user name>\Videos\desktop.ini
                if (Directory.Exists(GetVideoFolder()))
                {
                    TransferSpecialItem(GetVideoFolder() + @"\desktop.ini", jobGuid, false);
                }

                // Download Library folder if it exists
                // \Users\<user name>\Downloads\desktop.ini
                if (Directory.Exists(GetDownloadsFolder()))
                {
                    TransferSpecialItem(GetDownloadsFolder() + @"\desktop.ini", jobGuid, false);
                }

                // Create log folders on the destination
                TransferSpecialItem(Logging.GetAppPath(false) + @"\Logs\" + "TEST", jobGuid, true);

            }
            catch (Exception ex)
            {
                mLog.LogError("CheckSpecialFolders: Exception=" + ex.Message + "");
            }

        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        ///  <summary> Queries the incremental backup totals. </summary>
        ///
        /// <param name="jobGuid"> The job unique identifier. </param>
        ///
        /// <returns> The incremental backup totals. </returns>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        public string QueryIncrementalBackupTotals(Guid jobGuid)
        {
            var selectiveDb = new IncrementalScanning();
            return selectiveDb.GetIncrementalBackupTotals(jobGuid);
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Resets the User Interface for the next backup item. </summary>
        ///
        /// <param name="jobGuid">          The job unique identifier. </param>
        /// <param name="jobItemNumber">    The job item number. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        private void ResetUIForNextBackupItem(Guid jobGuid, int jobItemNumber)
        {

            // The message carries mCurrentJobItem, not jobItemNumber; the parameters are used only
            // in the log.
            string bisString = mCurrentJobItem.ToString();

            try
            {
                // Read once into a local. A null callback throws at the call and is logged.
                NativeMethods.PartitionDeviceMsgDelegate uiCallback = mUiCallback;

                // notify the UI to update the destination device id to watch
                PipeServer.MessageStruct msg = default(PipeServer.MessageStruct);
                {
                    msg.id = PipeServer.MessageFlag.ResetGui;
                    msg.message = bisString;
                };

                uiCallback(msg);
            }
            catch (Exception ex)
            {
                mLog.LogError("ResetUIForNextBackupItem Exception: " + ex.Message + "guid=" + jobGuid.ToString() + " item=" + jobItemNumber.ToString());
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Calculates the volume capacities. </summary>
        ///
        /// <param name="jobGuid">   The job unique identifier. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        private static void CalculateVolumeCapacities(Guid jobGuid)
        {
            string volumeTotals = null;    // volumeTotalManual
            try
            {
                // Logs the used and free space of each item's source drive; nothing is checked or
                // returned. A drive that is not ready throws, and the remaining items are not
                // logged.
                JobData job = BackupConfig.Instance[jobGuid];

                for (int itemIndex = 0; itemIndex < job.numItems; itemIndex++)
                {
                    // The first character of the source path is taken as the drive letter.
                    DriveInfo di = new DriveInfo(job.ItemArray[itemIndex].mSourcePath[0].ToString() + @":\");
                    volumeTotals = volumeTotals + (di.TotalSize - di.TotalFreeSpace).ToString() + " ";
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Drive Type             -> " + di.DriveType.ToString());
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Drive Volume Label     -> " + di.VolumeLabel.ToString());
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Drive Format           -> " + di.DriveFormat.ToString());
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Total Capacity         -> " + di.TotalSize.ToString("#,#"));
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Total Free Space       -> " + di.TotalFreeSpace.ToString("#,#"));
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Total Used Space       -> " + (di.TotalSize - di.TotalFreeSpace).ToString("#,#"));
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Total Avail Free Space -> " + di.AvailableFreeSpace.ToString("#,#"));
                    mLog.LogText("CalculateVolumeCapacities: " + di.ToString() + " Total Avail Used Space -> " + (di.TotalSize - di.AvailableFreeSpace).ToString("#,#"));
                }

            }
            catch (Exception ex)
            {
                mLog.LogError("CalculateVolumeCapacities Exception: " + ex.Message + "guid=" + jobGuid.ToString() + "");
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Copy callback. </summary>
        ///
        /// <param name="fileName">              Filename of the file. </param>
        /// <param name="totalBytesTransferred"> The total bytes transferred. </param>
        ////////////////////////////////////////////////////////////////////////////////////////////////////

        private void CopyCallback(string fileName, ulong totalBytesTransferred)
        {
            // Also the BackupData.ProgressRoutine handler. Bytes are added on every call, but a
            // message goes out only on every ProgressFrequency-th call. Example: calls 1 to 19
            // only add, and call 20 sends and resets the counter.
            mBytesBackedUp += totalBytesTransferred;

            // The UI is updated every X'nd files, 512K completion blocks are causing lockup issues.
            mProgressUpdateCounter++;
            if (mProgressUpdateCounter == ProgressFrequency)
            {
                // A total with its top bit set reads as negative when cast to long and is not
                // sent. The counter is reset either way.
                mProgressUpdateCounter = 0;

                // check that this is a valid transfer and not the completion size
                if ((long)mBytesBackedUp < 0)
                    return;

                // setup progress message to user interface
                mFileProgress.value = mCurrentJobItem;
                // Callers pass "" to refresh the counts without changing the shown file name.
                if (fileName != string.Empty)
                    mFileProgress.filename = fileName;
                mFileProgress.bytesBackedup = mBytesBackedUp;
                mFileProgress.filesBackedup = mFilesBackedUp;

                mProgressPipe.SendMessage(mFileProgress);
            }
        }

        /// <summary>
        /// One shadow copy per source drive letter, stored in mShadowPathHash. shadowPath is
        /// prefixed to paths stripped of "C:\", so it must end with a separator.
        /// </summary>
        public class ShadowDriveGuids
        {
            public char OrigDrive;
            public string shadowPath;
            public Guid shadowGuid;
        }
    }
}
