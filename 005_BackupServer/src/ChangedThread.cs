using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

using Alphaleonis.Win32.Filesystem;

using BackupUtilities;
using BackupEngine;
using SqlItemQueue;
using static BackupServer.BackupServer;

namespace BackupServer
{
    /// <summary>
    /// One instance carries a single watcher event; ThreadProc either backs it up at once (cdp) or
    /// puts it in the scheduled or pause queue.
    /// </summary>
    public class ChangedThread
    {
        WatcherChangeType mChangeType; // changetype being passed at object creation

        // data for new thread/object
        SQLiteFileItem mMsg;
        bool mCdp;
        static string mAppPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

        // large files flag for incremental to snapshots
        public static bool mLargeFilesForInc = BackupConfig.Instance.ConfigLargeFileInc;

        // cdp callback for current file
        BackupObject.FileVersionDelegate mVersionCallback;

        /// <summary>
        /// Shared by all BackupCdpWatcherItem calls, so only one item at a time touches the shared
        /// engine fields (mSystemBackup, mBytesBackedUp) and writes its result.
        /// </summary>
        private static object CdpLock = new object();

        // class constructor
        public ChangedThread(WatcherChangeType changeType, SQLiteFileItem msg, bool cdp, BackupObject.FileVersionDelegate myMethodName)
        {
            // save items for the new thread
            mMsg = msg;
            mChangeType = changeType;
            mCdp = cdp;
            mVersionCallback = myMethodName;
        }

        // processing in thread
        public void ThreadProc(Object o)
        {
            // Any exception, including one from the exclusion check or the transaction lookup, is
            // logged here and never leaves ThreadProc.
            try
            {
                // see if this path is to be excluded
                if (ExcludedPath(mMsg))
                    return;
                // check the cdp files limit
                if (mCdp && !BackupServer.mDbTransaction.AccessDatabase(mMsg, DatabaseAccessType.DB_ACCESS))
                    return;
                // The finally below runs on every exit from this block, early returns included.
                // Returns taken before this point skip it.
                try
                {
                    // always assume huge file... verify if not
                    mMsg.Size = UInt32.MaxValue;
                    // set flag if the file size needs to be verified for max limit
                    bool largeFileVerify = false;
                    // flag rename events
                    mMsg.Dir = (mChangeType == WatcherChangeType.Renamed ? 16 : 0);
                    // get the file info... quit on failure
                    FileInfo inf = new FileInfo(mMsg.Path);
                    // A path that is gone by the time this thread runs is dropped. For cdp events
                    // the transaction entry is still removed in the finally.
                    if (!inf.Exists)
                        return; // return without processing only if an regular item, not a directory, and do not want to backup directories

                    // find the file size and setup directory creation events
                    if ((inf.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                    {
                        // we are not interested in directory changed events
                        if (mChangeType == WatcherChangeType.Changed)
                            return;
                        // setup directory creation data
                        mMsg.Dir |= 1;
                        // Size starts at UInt32.MaxValue so an unmeasured item counts as huge.
                        // Directories get size 0 and bit 1, and the OR keeps the rename bit 16 set
                        // above.
                        mMsg.Size = 0;
                    }
                    else
                    {
                        // get file size if not directory
                        try
                        {
                            // get file size
                            mMsg.Size = (UInt64)inf.Length;
                        }
                        catch (Exception)
                        {
                            // check if the file has been deleted
                            if (Marshal.GetLastWin32Error() == BackupUtil.ERROR_FILE_NOT_FOUND)
                                return;
                            // If Length fails with any error other than file-not-found, size is 0,
                            // so the file never enters the huge-file branch below.
                            mMsg.Size = 0;	// if it was not found, file was erased/renamed... process as small file                           
                        }
                        
                        // check for huge files for watcher events
                        if (mMsg.Size > (UInt64)BackupServer.mBackupConfig.ConfigRealtimeMaxFileSize)
                        {
                            // skip huge files for realtime backup jobs
                            if (BackupServer.mBackupConfig[mMsg.SetGuid] != null && BackupServer.mBackupConfig[mMsg.SetGuid].Schedule.IsRealTimeBackup)
                                return;
                            // check if this file exists
                            if (!Alphaleonis.Win32.Filesystem.File.Exists(mMsg.Path))
                                return;
                            // process as huge file shadow copy if large file incremental option is not set
                            if (!mLargeFilesForInc && (decimal)mMsg.Size > (decimal)1024 * 1024 * 1024)
                                return;
                            // Reaching here, the file is over the realtime limit and its job is
                            // not a realtime schedule. Unless mLargeFilesForInc is set, it is also
                            // at most 1 GiB (1024*1024*1024 = 1,073,741,824 bytes). Such files
                            // skip the cdp copy and go to the scheduled queue.
                            largeFileVerify = true; // file verify is necessary
                        }
                    }

                    // process shadow copy for cdp backups if small file... else too large file
                    if (mCdp && !largeFileVerify)
                    {
                        // process shadow copy
                        if (mChangeType == WatcherChangeType.Renamed)
                        {
                            // quit if this is a temp renamed file only
                            if (mMsg.Path.ToLower().IndexOf("~wr") != -1)
                                return;
                            // process full file if renamed from temp file
                            if (mMsg.OldPath.ToLower().IndexOf("~wr") != -1)
                            {
                                // do full copy if file rename and the old path is a temporary file
                                mMsg.Dir = 0;		// reset folder event to file event
                                // The old name contained "~wr", so the new name is copied as a
                                // whole file. Resetting Dir to 0 drops the rename bit, so
                                // BackupCdpWatcherItem takes its file branch. The return skips the
                                // rename record written at the end of this branch.
                                BackupCdpWatcherItem(mMsg, mVersionCallback);
                                return;
                            }
                            // do full copy for xl temp files
                            else if (mMsg.Path.ToLower().IndexOf(".xls") != -1 &&
                                     Alphaleonis.Win32.Filesystem.Path.GetExtension(mMsg.OldPath) == "")
                            {
                                // do full copy if file rename and the old path is a temporary file
                                mMsg.Dir = 0;		// reset folder event to file event
                                // A rename to a .xls path from a name with no extension is copied
                                // whole under the new name.
                                BackupCdpWatcherItem(mMsg, mVersionCallback);
                                return;
                            }
                            // do full copy for xl temp files
                            else if (mMsg.OldPath.ToLower().IndexOf(".xls") != -1 &&
                                     mMsg.Path.ToLower().EndsWith(".tmp"))
                            {
                                // do full copy if file rename and the old path is a temporary file
                                mMsg.Dir = 0;		// reset folder event to file event
                                // For .xls renamed to .tmp, Path is switched to the old .xls name,
                                // so that name is copied instead of the .tmp name.
                                mMsg.Path = mMsg.OldPath;
                                BackupCdpWatcherItem(mMsg, mVersionCallback);
                                return;
                            }
                            // do full copy for pp temp files
                            else if (mMsg.Path.ToLower().IndexOf(".ppt") != -1 &&
                                     mMsg.OldPath.ToLower().EndsWith(".tmp"))
                            {
                                // do full copy if file rename and the old path is a temporary file
                                mMsg.Dir = 0;		// reset folder event to file event
                                // A rename to a .ppt path from a .tmp name is copied whole under
                                // the new name.
                                BackupCdpWatcherItem(mMsg, mVersionCallback);
                                return;
                            }
                            // ignore pp temp files
                            else if (mMsg.Path.ToLower().EndsWith(".tmp") &&
                                     mMsg.OldPath.ToLower().IndexOf(".ppt") != -1)
                            {
                                // quit on rename
                                return;
                            }
                            // do full copy if old path does not exist
                            else if (!Alphaleonis.Win32.Filesystem.File.Exists(mMsg.OldPath))
                            {
                                // do full copy if file rename and the old path is a temporary file
                                mMsg.Dir &= 1;		// drop rename bit, keep folder bit
                                // The old path no longer exists, so the new path is copied whole.
                                // There is no return here, unlike the branches above, so the
                                // rename is still recorded below.
                                BackupCdpWatcherItem(mMsg, mVersionCallback);
                            }
                            else
                            {
                                // do the rename in the backup dir
                                Alphaleonis.Win32.Filesystem.Directory.Move(mMsg.BackupPath + mMsg.OldPath.Substring(2), mMsg.BackupPath + mMsg.Path.Substring(2));
                            }

                            // create and new name for the cddeac backup
                            mMsg.BackupPath = mMsg.OldPath;
                            // BackupPath is overwritten with the old source path for the row added
                            // next. This runs after both the full copy and the in-backup move. The
                            // date is stored as culture-formatted text.
                            mMsg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                            BackupServer.mDbBackup.AccessDatabase(mMsg, DatabaseAccessType.DB_ADD);
                            return;
                        }
                        // do cdp on file
                        BackupCdpWatcherItem(mMsg, mVersionCallback);
                        return;
                    }

                    // check for large files with invalid extensions
                    string lowerPath = mMsg.Path.ToLower();
                    // LastIndexOf finds ".tmp" or ".log" anywhere in the path, not only at the
                    // end. Example: "c:\a.tmp\b.doc" is skipped. "\~$" drops names that start with
                    // ~$.
                    if (lowerPath.Length < 5 ||
                        lowerPath.LastIndexOf(".tmp") != -1 ||
                        lowerPath.LastIndexOf(".log") != -1 ||
                        lowerPath.IndexOf("\\~$") != -1)
                        return;
                    // check if path is invalid
                    if (lowerPath.Contains("\\temp\\") || lowerPath.Contains("\\logs\\"))
                        return;
                    // save path for cdp rename event (if not cdp)
                    if (mChangeType == WatcherChangeType.Renamed)
                    {
                        // save old backup path
                        string oldBackuPath = mMsg.BackupPath;
                        // setup backup path to have old and new path names for scheduled backup
                        mMsg.BackupPath = mMsg.BackupPath + "?" + mMsg.BackupPath + mMsg.Path.Substring(3);
                        // A renamed event packs both names into one string, split by '?', a
                        // character Windows file names cannot hold. oldBackuPath is read first, so
                        // the second half uses the unmodified root. Example: BackupPath "X:\B\"
                        // and Path "C:\d\a.txt" give BackupPath "X:\B\?X:\B\d\a.txt". Substring(3)
                        // drops "C:\".
                        mMsg.Path = mMsg.Path + "?" + oldBackuPath + mMsg.OldPath.Substring(3);
                    }
                    // queue the change event into the scheduled queue
                    try
                    {
                        // While a backup runs, events go to the pause queue. The catch reads the
                        // flag again to pick which database to reset.
                        if (!BackupServer.mBackupInProgress)
                        {
                            BackupServer.mDbSchedule.AccessDatabase(mMsg, DatabaseAccessType.DB_ACCESS);
                        }
                        else
                        {
                            BackupServer.mDbPause.AccessDatabase(mMsg, DatabaseAccessType.DB_ACCESS);
                        }
                    }
                    catch (Exception e3)
                    {
                        // On a database failure all watchers stop, the schedule or pause database
                        // is reset, and the watchers start again. This event is not queued again.
                        BackupServer.mServerLog.LogError("Exception: Error accessing database=" + e3.Message);

                        // stop all watchers
                        if (BackupServer.mStopWatcherCallback != null)
                            BackupServer.mStopWatcherCallback();

                        // reset database
                        if (!BackupServer.mBackupInProgress)
                        {
                            BackupServer.mDbSchedule.ResetDatabase(BackupServer.mServerLog);
                        }
                        else
                        {
                            BackupServer.mDbPause.ResetDatabase(BackupServer.mServerLog);
                        }

                        // restart watcher
                        if (BackupServer.mStartWatcherCallback != null)
                            BackupServer.mStartWatcherCallback();
                    }
                    // add log entry for this file
                    if (Logging.IsDetailedLogging)
                    {
                        // ItemNum is logged 1-based.
                        BackupServer.mServerLog.LogText("SCHEDULED: Job#" + mMsg.SetGuid +
                            " Item#" + (mMsg.ItemNum + 1) + " " +
                            mChangeType.ToString() + " " +
                            mMsg.Path + " " + mMsg.OldPath);
                    }
                }
                catch (Exception e)
                {
                    BackupServer.mServerLog.LogError("Exception: Included path error=" + e.Message);
                }
                finally
                {	// remove from cdp database
                    // This entry is removed for every cdp event that reached the inner try,
                    // whether it was copied, queued or dropped.
                    if (mCdp)
                    {
                        BackupServer.mDbTransaction.AccessDatabase(mMsg, DatabaseAccessType.DB_REMOVE);
                    }
                }
            }
            catch (Exception e5)
            {
                BackupServer.mServerLog.LogError("Exception: ThreadProc -> " + e5.Message);
            }
        }

        // add cdp file item
        public static void BackupCdpWatcherItem(SQLiteFileItem msg, BackupObject.FileVersionDelegate myMethodName)
        {
            // set error flag
            int error = 0;

            // process on all db calls that need synchronous access
            try
            {
                // The whole body runs under CdpLock. Success adds a backup row. Path-not-found
                // turns cdp off for the whole job and queues the item as scheduled. Any other
                // error goes to the errors database.
                lock (CdpLock)
                {
                    // set path for folder rename backup
                    if (msg.BackupPath.Contains("@~$"))
                    {
                        // Both the "@~$" and "@~#" markers become "@~%" before the existence
                        // checks below, so both resolve to the same backup path.
                        msg.BackupPath = msg.BackupPath.Replace("@~$", "@~%");
                    }
                    // set path for folder move backup
                    if (msg.BackupPath.Contains("@~#"))
                    {
                        msg.BackupPath = msg.BackupPath.Replace("@~#", "@~%");
                    }

                    // skip if the file is already backed up
                    if (msg.Dir == 0 && (Alphaleonis.Win32.Filesystem.File.Exists(msg.BackupPath + msg.Path.Substring(3))))
                        return;
                    // skip if the folder is already backed up
                    else if (msg.Dir == 1 && (Alphaleonis.Win32.Filesystem.Directory.Exists(msg.BackupPath + msg.Path.Substring(3))))
                        return;

                    // process file backup
                    if (msg.Dir == 0)
                    {
                        // backup file
                        UInt64 bytesBackedUp = (UInt64)0;       // bytes backed up for this file
                        // mSystemBackup is engine-wide. Setting it inside the lock keeps one
                        // item's permission flag from applying to another item's copy.
                        BackupServer.mBackupEngine.mSystemBackup = msg.CopyPermissions;      // set copy permission flag
                        error = BackupServer.mBackupEngine.BackupFile(msg.Path, msg.BackupPath, 3, true, ref bytesBackedUp, true, myMethodName);
                        msg.Size = bytesBackedUp;       // save backup size in database
                        if (Logging.IsDetailedLogging)
                            BackupServer.mServerLog.LogText( "REALTIME:  Job#" + msg.SetGuid + " Item#" + (msg.ItemNum + 1) + " " + msg.Path + " " + msg.OldPath);

                        // read the file sometimes return a code 0x20.. retry the file once
                        if (error == BackupUtil.ERROR_SHARING_VIOLATION)
                        {
                            // sleep for 250 ms and retry the file
                            Thread.Sleep(250);

                            // retry the initial backup
                            error = BackupServer.mBackupEngine.BackupFile(msg.Path, msg.BackupPath, 3, true, ref bytesBackedUp, true, myMethodName);
                            // A sharing violation gets exactly one retry, after 250 ms. The
                            // retry's result decides where the item is recorded.
                            BackupServer.mServerLog.LogText("BackupCdpWatcherItem: Retry " + (error == BackupUtil.ERROR_SUCCESS ? "Succeeded" : "Failed") + " Path=" + msg.Path);
                        }
                    }
                    else
                    {
                        // add a delay
                        Thread.Sleep(5000);

                        // backup directory
                        BackupServer.mBackupEngine.mBytesBackedUp = 0;       // reset backed up value
                        // Folders run a recursive full scan after a 5 s sleep. The sleep is inside
                        // the lock, so other cdp items wait for it too. mBytesBackedUp is reset
                        // just before, so the size covers this folder only.
                        error = BackupServer.mBackupEngine.BackupFullScanRecursive(msg.Path, msg.BackupPath, msg.SetGuid, msg.ItemNum, true, true, true);
                        msg.Size = BackupServer.mBackupEngine.mBytesBackedUp;        // save backup size in database
                        // Bit 256 marks the recorded row as a folder backup, alongside bit 1 and
                        // any rename bit 16.
                        msg.Dir = msg.Dir | 256;
                    }
                    msg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();

                    // save the file backup
                    if (error != BackupUtil.ERROR_SUCCESS)
                    {
                        BackupServer.mServerLog.LogText("BackupCdpWatcherItem: Error=0x" + error.ToString("X8") + " Job#" + msg.SetGuid + " Item#" + (msg.ItemNum + 1) + " " + msg.Path);
                        msg.Result = error;

                        // Source path is not found turn off Cdp for all the items in this job turn off realtime schedule for this job, go to Errors
                        if (BackupUtil.GetErrorCode(error) == BackupUtil.Win32ErrorCode.ERROR_PATH_NOT_FOUND)
                        {
                            // turn off the realtime watcher for all the items in this job.
                            TurnCdpOffForDisconnectedJob(msg.SetGuid);
                            // queue the item into the scheduled database
                            BackupServer.mDbSchedule.AccessDatabase(msg, DatabaseAccessType.DB_ACCESS);
                        }
                        else
                            BackupServer.mDbErrors.AccessDatabase(msg, DatabaseAccessType.DB_ACCESS);
                    }
                    else
                        // save the data
                        BackupServer.mDbBackup.AccessDatabase(msg, DatabaseAccessType.DB_ADD, true);
                }// lock
            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogError("BackupCdpWatcherItem: Exception error=" + e.Message + " Path=" + msg.Path);
            }
        }

        // turn off realtime for entire backup job because the source is off network
        private static void TurnCdpOffForDisconnectedJob(Guid setGuid)
        {
            // check for null hash item
            try
            {
                // Any failure here, including a job that is not in the hash, is only logged. Only
                // the in-memory watcher cdp flags change.
                SetData sd = (SetData)Form1.Instance.fw.mWatcherJobHash[setGuid];
                for (int i = 0; i < sd.ItemArray.Length; i++)
                    sd.ItemArray[i].watcher.mCdp = false;
            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogError("Exception: TurnCdpOffForDisconnectedJob error=" + e.Message);
            }
        }

        // check for excluded paths
        private bool ExcludedPath(SQLiteFileItem msg)
        {
            // Returns true only when the job's exclusion list matches. An unknown job, or two
            // failed lookups, means not excluded.
            try
            {
                if (!BackupServer.mBackupConfig.JobExists(msg.SetGuid))
                {
                    return false;
                }

                bool result = BackupServer.mBackupConfig[msg.SetGuid].Exclusions.LookupExclusion(Path.GetFileName(msg.Path), msg.Path, true, true);
                return result;
            }
            catch (Exception e)
            {
                try
                {
                    BackupServer.mServerLog.LogError("Exception: ExcludedPath RETRY -> " + e.Message);
                    if (BackupServer.mBackupConfig[msg.SetGuid] == null)
                    {
                        // On the retry a missing job means excluded, unlike the first attempt,
                        // where it means not excluded.
                        return true;
                    }
                    bool result = BackupServer.mBackupConfig[msg.SetGuid].Exclusions.LookupExclusion(Path.GetFileName(msg.Path), msg.Path, true, true);
                    return result;
                }
                catch (Exception retryError)
                {
                    BackupServer.mServerLog.LogError("Exception: ExcludedPath -> " + retryError.Message);
                }
            }

            return false;
        }
    }
}
