/*
 * Backs up local folder trees to cloud storage through the BackBlazeObject held in bbo, records
 * every uploaded item in a per-job SQLite cloud-drive database, and later restores or deletes
 * those items. UploadPathToCloud writes a root folder record and then UploadFolderToCloud walks
 * the tree, files first and then subfolders in name order, sending reparse points to
 * BackupSymbolicLinkToCloud and ordinary files to UploadFileToCloud, which spots hard links by
 * file index. BackupSqlList pages queued rows out of the backup or error database in batches of
 * 500 and hands each to BackupSqlItem, optionally reading from a shadow-copy volume; it needs
 * mDbPathList to hold one database path per job item index. Restore walks the database's folder
 * tree through GetCloudFolders, which keeps its results in instance fields, and downloads
 * subfolders before files. Progress goes out through CopyCallback on the restore object's pipe.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using static BackupUtilities.PipeServer;
using BackupUtilities;
using Alphaleonis.Win32.Vss;
using Alphaleonis.Win32.Filesystem;
using Microsoft.Win32.SafeHandles;
using System.IO;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Security.Principal;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using Path = Alphaleonis.Win32.Filesystem.Path;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using FileAttributes = System.IO.FileAttributes;
using ShadowDriveGuids = BackupEngine.BackupObject.ShadowDriveGuids;

namespace CloudBackupEngine
{
    public class CloudBackupObject
    {
        /// <summary>
        /// Page size for BackupSqlList's queries: a batch that comes back exactly this full
        /// triggers another query. It is also reused as the StringBuilder capacity when a symbolic
        /// link's final path is read.
        /// </summary>
        public const int mSqlListLimit = 500; // arbitrary limit on queries sizes during iterative backup processing
        /// <summary>
        /// Static, so every instance, including the one behind Instance, writes to the same
        /// cloud-backup log.
        /// </summary>
        public static Logging mLog = new Logging(Logging.LogFile.CloudBackup);
        /// <summary>
        /// Database that every SetSourceItems record is written to. BackupSqlList replaces it for
        /// each job item and UploadPathToCloud replaces it for each upload, so records go to
        /// whichever database was opened last.
        /// </summary>
        private SqlItemQueue.SQLiteCloudDrive mSqlCloudDrive;
        private BackupConfig mBackupConfig = BackupConfig.Instance;
        private Mutex mLock = new Mutex();
        /// <summary>
        /// Maps a 64-bit file index to the first HardLinkInfo seen for it. It exists only during an
        /// UploadPathToCloud call: created empty at its start and set to null at its end.
        /// </summary>
        private Hashtable mHardLinkHash;
        /// <summary>
        /// Static progress message that CopyCallback fills and sends; its id is set by each
        /// constructor call.
        /// </summary>
        static PipeServer.ProgressStruct mFileProgress = new PipeServer.ProgressStruct();
        /// <summary>
        /// Backing field for Instance; it is public, so it can also be replaced or read directly.
        /// </summary>
        public static CloudBackupObject Inst = null;
        private static string mBackupSql;
        private static string mErrorSql;
        private bool mUseShadowCopy;
        /// <summary>
        /// Prefix length of a source path: the shadow path's length in shadow mode, otherwise 3,
        /// the length of a root such as "C:\".
        /// </summary>
        private int mPathPtr = 3;
        private Hashtable mShadowPathHash;
        private string mShadowPath;
        private long mProgressUpdateCounter;
        /// <summary>
        /// CopyCallback sends a progress message on every 18th call.
        /// </summary>
        private static int ProgressFrequency = 18;
        /// <summary>
        /// Copied into the value field of each progress message CopyCallback sends.
        /// </summary>
        private int mCurrentJobItem;
        /// <summary>
        /// The four mList counters are reset at the start of each job item in BackupSqlList and
        /// updated by BackupSqlItem. mBytesBackedUp and mFilesBackedUp are not reset by
        /// BackupSqlList and keep growing across items.
        /// </summary>
        public uint mListFilesBackedUp;
        public ulong mListBytesBackedUp;
        public uint mListFileErrors;
        public ulong mListByteErrors;
        public ulong mBytesBackedUp;
        public uint mFilesBackedUp;

        /// <summary>
        /// Cloud database paths indexed by job item number. UploadPathToCloud appends one per call,
        /// and BackupSqlList and BackupSqlItem read them by item index, so a missing index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public List<string> mDbPathList = new List<string>();

        /// <summary>
        /// The constructor is public, so instances besides the one from Instance can exist; each
        /// one overwrites the static database paths and the progress id.
        /// </summary>
        public CloudBackupObject()
        {
            mFileProgress.id = PipeServer.MessageFlag.TASKPROGRESS_CLOUD;

            mBackupSql = Logging.GetBackupDatabasePath();
            mErrorSql = Logging.GetErrorDatabasePath();
        }
        /// <summary>
        /// Every upload, download, delete and authorization goes through this field. It is created
        /// with its own Logging instance for the same cloud-backup log file.
        /// </summary>
        public CloudBackupBase bbo = new BackBlazeObject(new Logging(Logging.LogFile.CloudBackup));

        /// <summary>
        /// Creates the shared instance on first access and returns that same object afterwards.
        /// </summary>
        public static CloudBackupObject Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new CloudBackupObject();
                }
                return Inst;
            }
        }

        /// <summary>
        /// Per-job-item statistics that BackupSqlList reads by index and replaces after the item is
        /// processed.
        /// </summary>
        public struct BackupItemTotals
        {
            public string CloudId;
            public string DatabasePath;
            public uint folderTotal;
            public uint fileTotal;
            public uint fileErrors;
            public ulong byteTotal;
            public ulong byteErrors;
        }
        /// <summary>
        /// For each item of the job it opens that item's cloud database, pages the item's queued
        /// rows through BackupSqlItem, sends a final progress update, and rewrites
        /// backupItemTotals[cnt]. It returns 0, ERROR_CANCELLED, ERROR_DISK_FULL, or an HRESULT
        /// from an exception.
        /// </summary>
        public int BackupSqlList(SqlItemQueue.SqlDatabaseType sqlPath, Guid jobGuid, Hashtable shadowPathHash, ref List<BackupItemTotals> backupItemTotals)
        {
            int hResult = 0;
            int ChecksumError = 0;
            int diskFull = 0;
            // A null hash means files are read from their live paths; any non-null hash turns on
            // shadow-copy reading for the whole call.
            mUseShadowCopy = (shadowPathHash != null);
            mShadowPathHash = shadowPathHash;

            try
            {
                // BackupSqlItem is installed as the per-row callback, taking each SQLiteFileItem
                // by ref and returning an error code.
                SqlItemQueue.SQLiteFiles msg = new SqlItemQueue.SQLiteFiles(sqlPath, mLog);
                msg.mCallback = BackupSqlItem;

                BackupConfig.JobData jobData = BackupConfig.Instance[jobGuid];
                // backupItemTotals and mDbPathList must each hold at least numItems entries; a
                // shorter list throws inside the loop, the outer catch turns that into an HRESULT,
                // and the remaining items are skipped.
                for (int cnt = 0; cnt < jobData.numItems; cnt++)
                {
                    BackupConfig.ItemData jobItem = BackupConfig.Instance[jobGuid].ItemArray[cnt];

                    // reset per Item counters
                    mListFilesBackedUp = 0;
                    mListBytesBackedUp = 0;
                    mListFileErrors = 0;
                    mListByteErrors = 0;

                    // Opened before the shadow check, so a skipped item still replaces
                    // mSqlCloudDrive.
                    mSqlCloudDrive = new SqlItemQueue.SQLiteCloudDrive(mDbPathList[cnt], mLog);

                    // when shadow copy is turned on we read files from the shadow copy volume
                    if (mUseShadowCopy)
                    {
                        // Cleared first so that a source whose key is missing from the hash leaves
                        // the path empty and the item is skipped.
                        mShadowPath = string.Empty;
                        if (mShadowPathHash.ContainsKey(jobItem.mSourcePath[0]))
                        {
                            mShadowPath = ((ShadowDriveGuids)mShadowPathHash[jobItem.mSourcePath[0]]).shadowPath;
                        }
                        if (mShadowPath == string.Empty)
                        {
                            mLog.LogError("BackupSqlList: Skipping backup item for failed ShadowCopy volume: " + jobItem.mSourcePath);
                            continue;
                        }
                        // With a shadow path of "X\" the prefix length is 2; without shadow copy
                        // it stays 3.
                        mPathPtr = mShadowPath.Length;
                    }
                    else
                    {
                        mPathPtr = 3;
                    }

                    // Starting itemCount at the limit makes the loop run at least once. For
                    // example, 1,234 rows come back as 500, 500 and 234, and the loop stops
                    // because 234 is not 500.
                    int itemCount = mSqlListLimit;
                    int itemStart = 0;
                    while (itemCount == mSqlListLimit)
                    {
                        // Shadow-copy runs open the database read-only. Writable runs on the error
                        // database use the OpenOrCreateEorF variant.
                        SqlItemQueue.DatabaseAccessOptions options = (mUseShadowCopy) ? SqlItemQueue.DatabaseAccessOptions.OpenReadOnly : SqlItemQueue.DatabaseAccessOptions.OpenOrCreate;
                        if (options == SqlItemQueue.DatabaseAccessOptions.OpenOrCreate && sqlPath == SqlItemQueue.SqlDatabaseType.Error)
                        {
                            options = SqlItemQueue.DatabaseAccessOptions.OpenOrCreateEorF;
                        }
                        // Rows are requested in path order from offset itemStart, and at most
                        // mSqlListLimit of them are returned; itemCount receives how many came
                        // back.
                        hResult = msg.GetSqlItem(jobGuid, cnt, itemStart, mSqlListLimit, options, SqlItemQueue.DatabaseQueryOrder.OrderByPath, ref itemCount);
                        if (hResult == Globals.ERROR_CANCELLED)
                            break;
                        // Disk full is remembered separately so the finally block can report it.
                        // The loop ends at once and the item's totals are still written.
                        if (hResult == Globals.ERROR_DISK_FULL)
                        {
                            diskFull = Globals.ERROR_DISK_FULL;
                            break;
                        }
                        // The offset moves by the rows returned only when the database was opened
                        // writable. In read-only shadow mode every query starts at offset 0.
                        if (options == SqlItemQueue.DatabaseAccessOptions.OpenOrCreate || options == SqlItemQueue.DatabaseAccessOptions.OpenOrCreateEorF)
                        {
                            itemStart += itemCount;
                        }
                    }

                    try
                    {
                        // Setting the counter one below the frequency makes this call the 18th, so
                        // a progress message is sent at the end of every item. It adds 0 bytes.
                        mProgressUpdateCounter = ProgressFrequency - 1;
                        CopyCallback(string.Empty, 0, 0);
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("BackupSqlList: CopyCallback exception=" + ex.Message);
                    }

                    BackupItemTotals item;
                    // If we are successful, then copy any error values into the completion message
                    if (mUseShadowCopy)
                    {
                        // BackupItemTotals is a struct, so the list element is rebuilt and
                        // assigned back rather than edited in place. In shadow mode the caller's
                        // totals are kept and this pass's file and byte counts go into the error
                        // fields. Otherwise this pass's counts become the totals, and folderTotal
                        // is left at 0.
                        item = new BackupItemTotals
                        {
                            CloudId = backupItemTotals[cnt].CloudId,
                            DatabasePath = backupItemTotals[cnt].DatabasePath,
                            fileTotal = backupItemTotals[cnt].fileTotal,
                            byteTotal = backupItemTotals[cnt].byteTotal,
                            folderTotal = backupItemTotals[cnt].folderTotal,
                            fileErrors = mListFilesBackedUp,
                            byteErrors = mListBytesBackedUp,
                        };
                    }
                    else
                    {
                        item = new BackupItemTotals
                        {
                            CloudId = backupItemTotals[cnt].CloudId,
                            DatabasePath = backupItemTotals[cnt].DatabasePath,
                            fileTotal = mListFilesBackedUp,
                            byteTotal = mListBytesBackedUp,
                            fileErrors = mListFileErrors,
                            byteErrors = mListByteErrors,
                        };
                    }

                    // save sql statistics
                    backupItemTotals[cnt] = item;

                    // check if we need to break out of item total loop
                    if (hResult == Globals.ERROR_CANCELLED)
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including an index out of range on the lists, becomes its HRESULT
                // and is logged with the job guid.
                hResult = Marshal.GetHRForException(ex);
                mLog.LogError("BackupSqlList: Exception error=" + hResult.ToString() + " guid#" + jobGuid.ToString() + " message=" + ex.Message);
            }
            finally
            {
                // A disk-full result is reported only when nothing else failed; an exception's
                // HRESULT or a cancel takes precedence.
                if (hResult == Globals.ERROR_SUCCESS && ChecksumError == 4308)
                {
                    hResult = 4308;
                }
                else if (hResult == Globals.ERROR_SUCCESS && diskFull == Globals.ERROR_DISK_FULL)
                {
                    hResult = Globals.ERROR_DISK_FULL;
                }
                // Shadow state is cleared so that later direct calls to BackupSqlItem or
                // UploadPathToCloud read live paths.
                mShadowPath = null;
                mUseShadowCopy = false;
            }
            return hResult;
        }

        // backup the source file/folder to the target drive
        private int BackupSqlItem(ref SqlItemQueue.SQLiteFileItem msg)
        {
            // Returns 0 for items that are skipped (missing source, unavailable drive, bare root,
            // moved path) and also for successful uploads; a failed file upload returns 1920 and
            // an exception returns its HRESULT.
            string backupName = null;
            int hResult = 0;
            try
            {
                if (mUseShadowCopy)
                {
                    // Swaps the three-character root for the shadow path: "C:\Data\a.txt" with
                    // shadow path "X\" becomes "X\Data\a.txt". The database path in msg.Path
                    // itself is left unchanged.
                    backupName = mShadowPath + msg.Path.Remove(0, 3);
                }
                else
                {
                    backupName = msg.Path;
                }

                // Dir is a bit field; the IsDirectory bit chooses between a folder upload and a
                // single file upload.
                if ((msg.Dir & (byte)SqlItemQueue.SQLiteFiles.DirValues.IsDirectory) == (byte)SqlItemQueue.SQLiteFiles.DirValues.IsDirectory)
                {
                    // backup source directory
                    string path2Delete = string.Empty;
                    // A '?' splits msg.Path into the source path and a second path: "C:\A?C:\B"
                    // leaves Path as "C:\A" and path2Delete as "C:\B".
                    if (msg.Path.IndexOf("?") != -1)
                    {
                        path2Delete = msg.Path.Substring(msg.Path.IndexOf("?") + 1);
                        msg.Path = msg.Path.Substring(0, msg.Path.IndexOf("?"));
                    }
                    // This checks the live path, not the shadow path. A folder that no longer
                    // exists is skipped and reported as success.
                    if (!Directory.Exists(msg.Path))
                    {
                        return 0;
                    }

                    // update file list before starting backup
                    if ((msg.Dir & (byte)SqlItemQueue.SQLiteFiles.DirValues.FullScan) != (byte)SqlItemQueue.SQLiteFiles.DirValues.FullScan)
                    {
                        // backup all subfolders and files
                        int itemCount = 0;
                        // Without the FullScan bit the folder's listing is rebuilt first: the
                        // stored item count is read, then FindFiles scans under Path plus a
                        // trailing backslash. A non-zero result skips the folder and reports
                        // success.
                        SqlItemQueue.SQLiteFiles files = new SqlItemQueue.SQLiteFiles(SqlItemQueue.SqlDatabaseType.Error, mLog);
                        files.AccessDatabase(msg, SqlItemQueue.DatabaseAccessType.GetSourceItems, ref itemCount, false);
                        if (files.FindFiles(msg.Path + "\\", msg.SetGuid, msg.ItemNum, itemCount) != 0)
                        {
                            return 0;  // drive unavailable
                        }
                    }
                    // check for saved path, in case of failure restore the path in the database -> currently save not supported
                    if (path2Delete != string.Empty)
                    {
                        // BackupPath is expected to carry its own '?'. Without one, Substring(0,
                        // -1) throws and the outer catch returns the exception's HRESULT. If the
                        // second folder exists it is moved to the part after the '?' and nothing
                        // is uploaded.
                        string delFolder = msg.BackupPath.Substring(msg.BackupPath.IndexOf("?") + 1);
                        msg.BackupPath = msg.BackupPath.Substring(0, msg.BackupPath.IndexOf("?"));
                        if (Directory.Exists(path2Delete))
                        {
                            Directory.Move(path2Delete, delFolder);
                            return 0;
                        }
                    }

                    // complete path to target
                    if (msg.BackupPath[msg.BackupPath.Length - 1] != '\\')
                    {
                        // The target path gets a trailing backslash while the source path loses
                        // one, so later concatenation is predictable.
                        msg.BackupPath += "\\";
                    }

                    // full path to source
                    if (msg.Path[msg.Path.Length - 1] == '\\')
                    {
                        msg.Path = msg.Path.Substring(0, msg.Path.Length - 1);
                    }
                    // After the trailing backslash is removed, "C:\" becomes "C:" (length 2) and
                    // is skipped below, while "C:\A" (length 4) goes on. The log shows backupName,
                    // which is the shadow path in shadow mode.
                    mLog.LogText("BackupSqlItem: BackupFullScanRecursive -> Source path=" + backupName);

                    // make sure the backup request is not a completely empty drive
                    if (msg.Path.Length < 4) // i.e C:\
                    {
                        mLog.LogText("BackupSqlItem: BackupFullScanRecursive -> Skipped");
                        return 0;
                    }

                    uint fileCount = 0;
                    uint folderCount = 0;
                    ulong totalBytes = 0;
                    // Uploads from the live path msg.Path, not backupName. It uses the item's
                    // database by ItemNum, appends that path to mDbPathList again, and leaves
                    // mSqlCloudDrive pointing at it.
                    UploadPathToCloud(msg.Path, mDbPathList[msg.ItemNum], msg.SetGuid, msg.ItemNum, ref fileCount, ref folderCount, ref totalBytes);
                    // Size records the bytes that the folder's upload counted.
                    msg.Size = totalBytes;
                    // Local short date, a space and long time, in the current culture's format.
                    msg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                    // Writes the updated Size and BackupDate back to the cloud-backup queue
                    // database for this row.
                    new SqlItemQueue.SQLiteFiles(SqlItemQueue.SqlDatabaseType.CloudBackup, mLog).AccessDatabase(msg, SqlItemQueue.DatabaseAccessType.UpdateSourceItems, false);
                }
                else if ((msg.Dir& (byte)SqlItemQueue.SQLiteFiles.DirValues.IsDirectory) == 0)
                {
                    // Both '?' parts are split here; backupName takes the first part, replacing
                    // any shadow path built above.
                    string fullpathname = string.Empty;
                    // Files use the same '?' layout as folders: an existing second path is moved
                    // to the part of BackupPath after its '?', and nothing is uploaded; otherwise
                    // Path and BackupPath drop their '?' parts.
                    if (msg.Path.IndexOf("?") != -1)
                    {
                        fullpathname = msg.Path.Substring(msg.Path.IndexOf("?") + 1);
                        backupName = msg.Path.Substring(0, msg.Path.IndexOf("?"));
                        // When the second file exists it is moved and the method returns before
                        // any upload or counter update.
                        if (File.Exists(fullpathname))
                        {
                            File.Move(fullpathname, msg.BackupPath.Substring(msg.BackupPath.IndexOf("?") + 1));
                            return 0;
                        }
                        // Without a '?' in BackupPath, Substring(0, -1) throws and the outer catch
                        // turns it into an HRESULT.
                        msg.BackupPath = msg.BackupPath.Substring(0, msg.BackupPath.IndexOf("?"));
                        msg.Path = msg.Path.Substring(0, msg.Path.IndexOf("?"));
                    }

                    // backup source file
                    if (!File.Exists(backupName))
                    {
                        // A missing source file is skipped silently and does not change the
                        // counters.
                        return 0;
                    }
                    string cloudId = string.Empty;
                    // Sizes under 100,000,000 bytes use the single upload and anything larger uses
                    // the large-file upload: 99,999,999 goes to UploadFile, 100,000,000 to
                    // UploadLargeFile. The size comes from the queued row, not from the file.
                    if (msg.Size < 100000000)
                    {
                        cloudId = bbo.UploadFile(backupName, msg.Size);
                    }
                    else
                    {
                        cloudId = bbo.UploadLargeFile(backupName, msg.Size);
                    }
                    // An empty id from either upload is the only failure signal, and it is mapped
                    // to 1920.
                    if (cloudId == string.Empty)
                    {
                        hResult = 1920;
                    }
                    // Set for both success and failure, but this branch does not write it back to
                    // the queue database.
                    msg.BackupDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();

                    // save back up file
                    if (hResult == 0)
                    {
                        // create a new item to be saved in the cloud directory database
                        if (Logging.IsDetailedLogging)
                        {
                            mLog.LogText("BackupSqlItem: Success -> Source path=" + backupName);
                        }

                        string parentId = string.Empty;
                        // Finds the cloud id of the file's parent folder from its directory and
                        // root, starting from the root records whose parent is "0".
                        mSqlCloudDrive.GetSqlParentId(Path.GetDirectoryName(msg.Path), Path.GetPathRoot(msg.Path), "0", ref parentId);

                        FileInfo file = new FileInfo(backupName);
                        // Attributes and times come from backupName, so in shadow mode they are
                        // read from the snapshot. The name comes from msg.Path.
                        var item = new SqlItemQueue.SQLiteCloudDriveItem(cloudId, parentId, Path.GetFileName(msg.Path), (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.File, (uint)file.Attributes, msg.Size, (ulong)file.CreationTime.Ticks, (ulong)file.LastWriteTime.Ticks, (ulong)file.LastAccessTime.Ticks);
                        mSqlCloudDrive.AccessDatabase(item, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                    }
                    else
                    {
                        if (hResult == Globals.ERROR_CANCELLED)
                            return hResult; // throw CD to UI
                        if (Logging.IsDetailedLogging)
                        {
                            if (mUseShadowCopy)
                            {
                                mLog.LogText("BackupSqlItem: Shadow copy failure -> Source path=" + backupName);
                            }
                            else
                            {
                                mLog.LogText("BackupSqlItem: Non-Shadow copy failure -> Source path=" + backupName);
                            }
                        }
                        if (mUseShadowCopy)
                            mFilesBackedUp++;
                        // A queued size of 0 is replaced by the file's real length if it can be
                        // read, so the byte counter reflects the file; read errors leave it at 0.
                        if (msg.Size == 0)
                        {
                            try
                            {
                                FileInfo fileInfo = new FileInfo(backupName);
                                msg.Size = (ulong)fileInfo.Length;
                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                    // Reached after both successful and failed uploads, so these counters count
                    // files attempted rather than files stored.
                    mListBytesBackedUp += msg.Size;
                    mListFilesBackedUp++;
                }
            }
            catch (Exception ex)
            {
                // The log shows hResult as it stood before the exception; the HRESULT of the
                // exception is what goes back to the caller.
                mLog.LogError("BackupSqlItem Exception: " + hResult.ToString() + " for path: " + backupName);
                hResult = Marshal.GetHRForException(ex);
            }
            return hResult;
        }

        // ********** Cloud Services Functions *********************
        public bool AuthorizeAccount()
        {
            // Every upload first passes through this check in UploadPathToCloud; a false result
            // there returns -1.
            return bbo.AuthorizeAccount();
        }
        #region Backups to the Cloud
        /// <summary>
        /// Runs perms.exe on one path without recursion and joins its output into one string. Text
        /// from each line's first comma onward is kept (comma included), so "name,xyz" adds ",xyz";
        /// a line without a comma is kept whole. Failures are logged and whatever was collected, or
        /// an empty string, is returned.
        /// </summary>
        public string FetchPermissions(string dir)
        {
            string sddl = string.Empty;
            try
            {
                // A trailing backslash is doubled so it cannot escape the closing quote on the
                // command line: C:\ is passed as "C:\\".
                string quotedDir = "\"" + ((dir != null && dir.EndsWith("\\")) ? dir + "\\" : dir) + "\"";
                using (Process p = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "perms.exe",
                        Arguments = "-on " + quotedDir + " -ot file -actn list -lst f:sddl;w:d,s,o,g -rec no",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    }
                })
                {
                    p.Start();
                    // Reading stops at end of stream or at the first empty line, and later output
                    // is ignored.
                    while (!p.StandardOutput.EndOfStream)
                    {
                        string line = p.StandardOutput.ReadLine();
                        if (line == "")
                            break;
                        if (line.IndexOf(',') != -1)
                        {
                            sddl += line.Substring(line.IndexOf(','));
                        }
                        else
                        {
                            sddl += line;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, including a missing perms.exe, are only logged; the caller stores the
                // partial or empty string as the item's permissions.
                mLog.LogError("FetchPermissions: Exception error=" + ex.Message);
            }
            return sddl;
        }
        /// <summary>
        /// Same upload with the file, folder and byte counts discarded.
        /// </summary>
        public int UploadPathToCloud(string dir, string databasePath, Guid jobGuid, int jobItem)
        {
            uint fileCount = 0;
            uint folderCount = 0;
            ulong totalBytes = 0;
            return UploadPathToCloud(dir, databasePath, jobGuid, jobItem, ref fileCount, ref folderCount, ref totalBytes);
        }

        /// <summary>
        /// These static counters are reset by each UploadPathToCloud call, which copies them out.
        /// </summary>
        static uint mFileCount = 0;
        static uint mFolderCount = 0;
        static ulong mTotalBytes = 0;
        /// <summary>
        /// Uploads one folder tree and copies out the file, folder and byte counts gathered by the
        /// recursion. It returns -1 if authorization fails, the last subfolder result from
        /// UploadFolderToCloud, or an exception's HRESULT; the counts are left unchanged when an
        /// exception occurs.
        /// </summary>
        public int UploadPathToCloud(string dir, string databasePath, Guid jobGuid, int jobItem, ref uint fileCount, ref uint folderCount, ref ulong totalBytes)
        {
            int hResult = 0;
            try
            {
                // Returns before any state is reset, so mHardLinkHash and the counters keep their
                // previous values.
                if (!AuthorizeAccount())
                    return -1;

                // Starting a fresh hash limits hard-link detection to files inside this one tree.
                mHardLinkHash = new Hashtable();
                mFileCount = 0;
                mFolderCount = 0;
                mTotalBytes = 0;

                // get timestamps from source directory
                DirectoryInfo info = new DirectoryInfo(dir);
                // Replaces the shared database and appends its path to mDbPathList even when that
                // path is already listed.
                mSqlCloudDrive = new SqlItemQueue.SQLiteCloudDrive(databasePath, mLog);
                mDbPathList.Add(databasePath);

                // create the parent folder path
                string id = DateTime.Now.Ticks.ToString();  // set id to current time for unique Id
                // The root record uses parent "0" and the full source path as its name, while
                // children store only their own names. Its id, the current time in ticks as a
                // decimal string, becomes the parent id of the top-level entries.
                var item = new SqlItemQueue.SQLiteCloudDriveItem(id, "0", info.FullName, (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.Directory, (uint)info.Attributes, 0, (ulong)info.CreationTime.Ticks, (ulong)info.LastWriteTime.Ticks, (ulong)info.LastAccessTime.Ticks);
                // Permissions are taken from the path as given, before DirectoryInfo normalizes
                // it.
                item.Permissions = FetchPermissions(dir);
                mSqlCloudDrive.AccessDatabase(item, SqlItemQueue.DatabaseAccessType.SetSourceItems);

                // Upload the folder and its children
                hResult = UploadFolderToCloud(dir, id, jobGuid, jobItem);

                // The counts are copied only after the recursion returns, including when it
                // returned early on cancel or disk full.
                fileCount = mFileCount;
                folderCount = mFolderCount;
                totalBytes = mTotalBytes;

                // Set to null only on the normal path; if an exception is thrown first, the table
                // stays allocated until the next call.
                mHardLinkHash = null;
            }
            catch (Exception ex)
            {
                hResult = Marshal.GetHRForException(ex);
                mLog.LogError("UploadCloudFolderPath: Exception error=" + ex.Message);
            }
            return hResult;
        }
        /// <summary>
        /// Calls CreateFile up to twice and returns the first valid handle, or the last invalid
        /// one. The caller must check IsInvalid.
        /// </summary>
        public SafeFileHandle OpenFile(string fileName, NativeMethods.FileAccessAPI desiredAccess, FileShare shareMode, IntPtr secAttrib, FileMode createDisp, NativeMethods.FileFlags flags)
        {
            // open the file or retry on the off chance someone has the file locked momentarily
            SafeFileHandle handle = null;
            // The loop runs at most twice, because retryCnt goes from 2 to 1 and then to 0.
            int retryCnt = 2;
            do
            {
                handle = NativeMethods.CreateFile(fileName, desiredAccess, shareMode, IntPtr.Zero, createDisp, flags, IntPtr.Zero);
                // The second attempt uses the long-path form: "C:\a.txt" becomes "\\?\C:\a.txt".
                // The prefix is added whatever the name already looks like.
                fileName = "\\\\?\\" + fileName;
                if (!handle.IsInvalid)
                    break;
            } while (--retryCnt != 0);
            return handle;
        }
        /// <summary>
        /// Upload the file into the cloud folder.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="parentId"></param>
        /// <returns>Win32 error code</returns>
        public int UploadFileToCloud(FileInfo file, string parentId, bool updateDb, ref string newId, ref ulong fileSize)
        {
            // Returns 0 when the upload succeeded and its record was written, 1920 when no record
            // was written (including whenever updateDb is false), or a Win32 error from opening or
            // reading the file. newId and fileSize are cleared first so callers never see values
            // from an earlier call.
            int hResult = 0;
            newId = string.Empty;
            fileSize = 0;
            NativeMethods.BY_HANDLE_FILE_INFORMATION FileInfo = new NativeMethods.BY_HANDLE_FILE_INFORMATION();
            try
            {
                // if this is a symbolic link (or mount point) back it up to a cloud file and create a symbolic link record in the cloud database
                if ((File.GetAttributes(file.FullName) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    // The link's own result is ignored: a reparse point always counts as a success
                    // here, with fileSize 0.
                    BackupSymbolicLinkToCloud(file.FullName, parentId, false); // this folder will be created when the cloud directory is downloaded
                    return hResult;
                }

                SafeFileHandle srcHandle = null;
                try
                {
                    // ACCESS_SYSTEM_SECURITY together with backup semantics needs the security
                    // privilege under Windows rules; the handle is only used to read file
                    // information and is closed before the upload.
                    srcHandle = OpenFile(file.FullName, (NativeMethods.FileAccessAPI.GENERIC_READ |
                                                                      NativeMethods.FileAccessAPI.ACCESS_SYSTEM_SECURITY),
                                                                      FileShare.ReadWrite, IntPtr.Zero,
                                                                      FileMode.Open,
                                                                      (NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS |
                                                                      NativeMethods.FileFlags.FILE_FLAG_SEQUENTIAL_SCAN));
                    if (srcHandle.IsInvalid)
                    {
                        // On failure the Win32 error is returned directly; UploadFolderToCloud
                        // then writes it to the error database.
                        hResult = Marshal.GetLastWin32Error();
                        mLog.LogError("BackupFile: Error -> CreateFile source GetLastError=" + hResult.ToString() + " file=" + file.FullName);
                        return hResult;
                    }
                }
                catch (Exception ex)
                {
                    hResult = Marshal.GetLastWin32Error();
                    mLog.LogError("BackupFile: Error -> CreateFile source section exception error=" + ex.Message + ", GetLastWin32Error=" + hResult.ToString() + " file=" + file.FullName);
                    return hResult;
                }

                try
                {
                    // Get Hardlink info
                    NativeMethods.GetFileInformationByHandle(srcHandle, out FileInfo);
                    // Combines the two 32-bit halves: high 1 and low 16 give 4,294,967,312 bytes.
                    fileSize = ((ulong)FileInfo.FileSizeHigh << 32) + (ulong)FileInfo.FileSizeLow;
                    // The handle is closed here, before the upload, which reopens the file by its
                    // path.
                    srcHandle.Close();
                }
                catch (Exception ex)
                {
                    srcHandle.Close();
                    hResult = Marshal.GetLastWin32Error();
                    mLog.LogError("BackupFile: Error -> GetFileInfo exception error=" + ex.Message + ", GetLastWin32Error=" + hResult.ToString() + " file=" + file.FullName);
                    return hResult;
                }
                bool hardLinked = false;
                // Only files with more than one link take part in hard-link tracking.
                if (FileInfo.NumberOfLinks > 1)
                {
                    try
                    {
                        // The 64-bit file index identifies the file on its volume, so every link
                        // to the same data produces the same key.
                        ulong fileid = ((ulong)FileInfo.FileIndexHigh << 32) + (ulong)FileInfo.FileIndexLow;
                        // The first link found is stored and uploaded normally. Later links reuse
                        // it and are recorded with the first link's path, minus its first
                        // character, as their id.
                        if (mHardLinkHash[fileid] == null)
                        {
                            NativeMethods.HardLinkInfo hardLinkInfo = new NativeMethods.HardLinkInfo();
                            hardLinkInfo.fileId = fileid;
                            hardLinkInfo.fileName = file.FullName;
                            mHardLinkHash.Add(fileid, hardLinkInfo);
                        }
                        else
                        {
                            NativeMethods.HardLinkInfo hardLinkInfo = (NativeMethods.HardLinkInfo)mHardLinkHash[fileid];
                            // No upload happens for a repeat link; its Hardlink record points at
                            // the earlier file instead of holding cloud content.
                            newId = hardLinkInfo.fileName.Substring(1);
                            hardLinked = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        hResult = Marshal.GetLastWin32Error();
                        mLog.LogError("BackupFile: Error -> Hardlink section exception error=" + ex.Message + " -> GetLastError=" + hResult.ToString() + " " + file.FullName);
                    }
                }
                if (!hardLinked)
                {
                    // The same 100,000,000-byte threshold as BackupSqlItem, using the size read
                    // from the file handle.
                    if (fileSize < 100000000)
                    {
                        newId = bbo.UploadFile(file.FullName);
                    }
                    else
                    {
                        newId = bbo.UploadLargeFile(file.FullName);
                    }
                }

                // An empty id from either upload leaves the database untouched and the result at
                // 1920.
                if (updateDb && (newId != string.Empty))
                {
                    var item = new SqlItemQueue.SQLiteCloudDriveItem(newId, parentId, file.Name, hardLinked ? (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.Hardlink : (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.File, (uint)file.Attributes, fileSize, (ulong)file.CreationTime.Ticks, (ulong)file.LastWriteTime.Ticks, (ulong)file.LastAccessTime.Ticks);
                    mSqlCloudDrive.AccessDatabase(item, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                }
                else
                {
                    hResult = 1920; // bbo.uploadFile failed
                }
            }
            catch (Exception ex)
            {
                // A Win32 error code is returned for any exception, which may be 0 if the last
                // native call succeeded.
                hResult = Marshal.GetLastWin32Error();
                mLog.LogError("BackupFile: Error=" + ex.Message + " -> GetLastError=" + hResult.ToString() + " " + file.FullName);
            }
            return hResult;
        }
        public int UploadFolderToCloud(string path, string parentId, Guid jobGuid, int jobItem)
        {
            // Uploads the files of path, then recurses into its subfolders in name order, updating
            // the static counters. Only ERROR_CANCELLED or ERROR_DISK_FULL stops the walk early;
            // other file failures are written to the error database and the walk goes on.
            int hResult = 0;
            string folderId = string.Empty;
            try
            {
                // get timestamps from source directory
                DirectoryInfo dirInfo = new DirectoryInfo(path);

                // backup all files in the folder
                SqlItemQueue.SQLiteFileItem fileErrorMessage;
                // Files are listed once and uploaded in the order returned, each under the
                // folder's parentId.
                foreach (var file in dirInfo.GetFiles())
                {
                    ulong fileSize = 0;
                    string newId = string.Empty;
                    int uploadError = UploadFileToCloud(file, parentId, true, ref newId, ref fileSize);
                    // Successful files add to the static counts; failures are not counted here.
                    if (uploadError == 0)
                    {
                        mFileCount++;
                        mTotalBytes += fileSize;
                        continue;
                    }
                    else if (uploadError == Globals.ERROR_CANCELLED || uploadError == Globals.ERROR_DISK_FULL)
                    {
                        mLog.LogError("BackupFullScanRecursive Cancelling backup -> Drive Full Error");
                        // Either code ends this level at once and is passed up through every
                        // recursive caller.
                        return uploadError;
                    }
                    // A failed file with no size reported gets its length from disk for the error
                    // record.
                    if (fileSize == 0)
                    {
                        FileInfo fileInfo = new FileInfo(file.FullName);
                        fileSize = (ulong)fileInfo.Length;
                    }
                    string date = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                    // Records the failed path, its size, the job and item, and the error code in
                    // the shadow-copy error database.
                    fileErrorMessage = new SqlItemQueue.SQLiteFileItem(null, file.FullName, 0, string.Empty, date, fileSize, jobGuid, jobItem, true, uploadError);
                    new SqlItemQueue.SQLiteShadowErrors(false, mLog).AccessDatabase(fileErrorMessage, SqlItemQueue.DatabaseAccessType.InsertShadowCopyError, false);
                }

                // backup subdirectories
                foreach (var folder in dirInfo.GetDirectories().ToList().OrderBy(d => d.Name))
                {
                    // A reparse-point subfolder is recorded as a link and counted as a folder, but
                    // its contents are not walked.
                    if ((File.GetAttributes(folder.FullName) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        BackupSymbolicLinkToCloud(folder.FullName, parentId, true);
                        mFolderCount++;
                        continue;
                    }

                    // Each subfolder gets a new ticks-based id, which becomes the parent id of
                    // everything found inside it.
                    folderId = DateTime.Now.Ticks.ToString();  // set id to current time for unique Id
                    var item = new SqlItemQueue.SQLiteCloudDriveItem(folderId, parentId, folder.Name, (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.Directory, (uint)folder.Attributes, 0, (ulong)folder.CreationTime.Ticks, (ulong)folder.LastWriteTime.Ticks, (ulong)folder.LastAccessTime.Ticks);
                    item.Permissions = FetchPermissions(folder.FullName);
                    mSqlCloudDrive.AccessDatabase(item, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                    mFolderCount++;
                    // duplicate directory tree
                    hResult = UploadFolderToCloud(folder.FullName, folderId, jobGuid, jobItem);
                    // hResult keeps the last subfolder's result, so the method's return value
                    // reflects only the recursion, not file failures at this level.
                    if (hResult == Globals.ERROR_CANCELLED || hResult == Globals.ERROR_DISK_FULL)
                        return hResult;
                }
            }
            catch (Exception ex)
            {
                // An exception, for example when listing the folder fails, is logged and the last
                // hResult is returned, so the walk continues in the caller.
                mLog.LogError("UploadCloudFolder: Exception error=" + ex.Message);
            }
            return hResult;
        }
        public unsafe int BackupSymbolicLinkToCloud(string source, string parentId, bool isDir)
        {
            // Records a reparse point as a database entry plus an uploaded .bin file. For
            // recognized tags the .bin holds the raw reparse buffer; for other tags it holds the
            // resolved path text. It returns 0, or -1 when the reparse data cannot be read or
            // saving it throws; a handle that cannot be opened records nothing and returns 0.
            int hResult = 0;

            // Zero access with OPEN_REPARSE_POINT opens the link itself rather than its target,
            // which is enough to query its reparse data.
            using (SafeFileHandle sourceFileHandle = NativeMethods.CreateFile(
                                            source,
                                            NativeMethods.FileAccessAPI.ZERO,
                                            FileShare.Read,
                                            IntPtr.Zero,
                                            FileMode.Open,
                                            NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS |
                                            NativeMethods.FileFlags.FILE_FLAG_OPEN_REPARSE_POINT,
                                            IntPtr.Zero
                                            )
                )
            {
                if (!sourceFileHandle.IsInvalid)
                {
                    NativeMethods.REPARSE_DATA_BUFFER reparsePoint = new NativeMethods.REPARSE_DATA_BUFFER();
                    // retrieve the structure size
                    int BUFFER_SIZE = Marshal.SizeOf(typeof(NativeMethods.REPARSE_DATA_BUFFER));

                    // The unmanaged buffer is the size of the marshaled structure, and the finally
                    // block below frees it on every path.
                    IntPtr outBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);
                    try
                    {
                        int bytesReturned = 0;
                        // A non-zero result means success; the buffer then holds the reparse
                        // header that PtrToStructure reads next.
                        if (NativeMethods.DeviceIoControl(sourceFileHandle,
                                                   0x000900A8, // FSCTL_GET_REPARSE_POINT
                                                   IntPtr.Zero,
                                                   0,
                                                   outBuffer,
                                                   BUFFER_SIZE,
                                                   ref bytesReturned,
                                                   IntPtr.Zero) != 0
                            )
                        {
                            reparsePoint = (NativeMethods.REPARSE_DATA_BUFFER)Marshal.PtrToStructure(
                                                        outBuffer, reparsePoint.GetType());
                            if (reparsePoint.ReparseTag == 0xA0000003 || // IO_REPARSE_TAG_MOUNT_POINT
                                reparsePoint.ReparseTag == 0x80000018 || // IO_REPARSE_TAG_WCI
                                reparsePoint.ReparseTag == 0x8000001B || // IO_REPARSE_TAG_APPEXECLINK
                                reparsePoint.ReparseTag == 0x9000001A || // IO_REPARSE_TAG_CLOUD
                                reparsePoint.ReparseTag == 0x9000101A || // IO_REPARSE_TAG_CLOUD_1
                                reparsePoint.ReparseTag == 0x9000201A || // IO_REPARSE_TAG_CLOUD_2
                                reparsePoint.ReparseTag == 0x9000301A || // IO_REPARSE_TAG_CLOUD_3
                                reparsePoint.ReparseTag == 0x9000401A || // IO_REPARSE_TAG_CLOUD_4
                                reparsePoint.ReparseTag == 0x9000501A || // IO_REPARSE_TAG_CLOUD_5
                                reparsePoint.ReparseTag == 0x9000601A || // IO_REPARSE_TAG_CLOUD_6
                                reparsePoint.ReparseTag == 0x9000701A || // IO_REPARSE_TAG_CLOUD_7
                                reparsePoint.ReparseTag == 0x9000801A || // IO_REPARSE_TAG_CLOUD_8
                                reparsePoint.ReparseTag == 0x9000901A || // IO_REPARSE_TAG_CLOUD_9
                                reparsePoint.ReparseTag == 0x9000A01A || // IO_REPARSE_TAG_CLOUD_A
                                reparsePoint.ReparseTag == 0x9000B01A || // IO_REPARSE_TAG_CLOUD_B
                                reparsePoint.ReparseTag == 0x9000C01A || // IO_REPARSE_TAG_CLOUD_C
                                reparsePoint.ReparseTag == 0x9000D01A || // IO_REPARSE_TAG_CLOUD_D
                                reparsePoint.ReparseTag == 0x9000E01A || // IO_REPARSE_TAG_CLOUD_E
                                reparsePoint.ReparseTag == 0x9000F01A || // IO_REPARSE_TAG_CLOUD_F
                                reparsePoint.ReparseTag == 0xA000000C    // IO_REPARSE_TAG_SYMLINK
                                )
                            {
                                string cloudId = string.Empty;
                                // CLOUD_4 is in the accepted list but skipped here, so such
                                // entries get no record and the result stays 0.
                                if (reparsePoint.ReparseTag != 0x9000401A) // IO_REPARSE_TAG_CLOUD_4
                                {
                                    if (!isDir)
                                    {
                                        // A file reparse point is uploaded through its path by
                                        // size, using the same threshold as regular files, and
                                        // recorded as MountPointFile only when the upload returned
                                        // an id.
                                        if (new FileInfo(source).Length < 100000000)
                                        {
                                            cloudId = bbo.UploadFile(source);
                                        }
                                        else
                                        {
                                            cloudId = bbo.UploadLargeFile(source);
                                        }
                                        if (cloudId != string.Empty)
                                        {
                                            FileInfo file = new FileInfo(source);
                                            var item = new SqlItemQueue.SQLiteCloudDriveItem(cloudId, parentId, file.Name, (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.MountPointFile, (uint)file.Attributes, (ulong)file.Length, (ulong)file.CreationTime.Ticks, (ulong)file.LastWriteTime.Ticks, (ulong)file.LastAccessTime.Ticks);
                                            mSqlCloudDrive.AccessDatabase(item, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                                        }
                                    }
                                    else
                                    {
                                        // backup symbolic link info for a mount point as a folder
                                        cloudId = DateTime.Now.Ticks.ToString();
                                        // A folder reparse point gets a ticks id and a
                                        // MountPointFolder record with permissions; nothing is
                                        // uploaded for its contents.
                                        DirectoryInfo dirInfo = new DirectoryInfo(source);
                                        var item = new SqlItemQueue.SQLiteCloudDriveItem(cloudId, parentId, dirInfo.Name, (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.MountPointFolder, (uint)dirInfo.Attributes, 0, (ulong)dirInfo.CreationTime.Ticks, (ulong)dirInfo.LastWriteTime.Ticks, (ulong)dirInfo.LastAccessTime.Ticks);
                                        item.Permissions = FetchPermissions(source);
                                        mSqlCloudDrive.AccessDatabase(item, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                                    }

                                    try
                                    {
                                        // The temporary file name is the link's own name plus
                                        // ".bin" in the common application folder, so two links
                                        // with the same name overwrite each other's file between
                                        // create and delete.
                                        string buf = Logging.GetCommonAppPath + "\\" + Path.GetFileName(source) + ".bin";
                                        FileStream s = new FileStream(buf, FileMode.Create, FileAccess.Write);
                                        // The whole BUFFER_SIZE is copied, not just bytesReturned,
                                        // so the .bin length is the size of the structure.
                                        UnmanagedMemoryStream m = new UnmanagedMemoryStream((byte*)(void*)outBuffer, BUFFER_SIZE);
                                        m.CopyTo(s);
                                        m.Close();
                                        s.Close();

                                        string id2Save = bbo.UploadFile(buf);
                                        if (id2Save != string.Empty)
                                        {
                                            // The data record is a child of cloudId, which links
                                            // the raw buffer to the mount point entry above.
                                            var item2 = new SqlItemQueue.SQLiteCloudDriveItem(id2Save, cloudId, Path.GetFileName(buf), (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.MountPointData,
                                                                                              0, (ulong)new FileInfo(buf).Length,
                                                                                              0, 0, 0);
                                            mSqlCloudDrive.AccessDatabase(item2, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                                        }
                                        // The temporary file is removed whether or not the upload
                                        // returned an id.
                                        File.Delete(buf);
                                    }
                                    catch (Exception ex)
                                    {
                                        mLog.LogError("BackupSymbolicLinkToCloud: FSCTL_GET_REPARSE_POINT exception error=" + ex.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error().ToString() + " file=" + source);
                                        hResult = -1;
                                    }
                                }
                            }
                            else
                            {
                                // Any other tag is recorded as a plain symbolic link, with the tag
                                // written in hexadecimal to the log.
                                mLog.LogText("BackupSymbolicLinkToCloud: Default to RP_SYMBOLICLINK for reparse type: 0x" + reparsePoint.ReparseTag.ToString("x8") + " -> " + source);

                                // This ticks id is the parent of the SymbolicLinkData record
                                // written below.
                                string id = DateTime.Now.Ticks.ToString();  // set id to current time for unique Id
                                if (isDir)
                                {
                                    DirectoryInfo dirInfo = new DirectoryInfo(source);
                                    var itm = new SqlItemQueue.SQLiteCloudDriveItem(id, parentId, dirInfo.Name, (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.SymbolicLinkFolder, (uint)dirInfo.Attributes, 0, (ulong)dirInfo.CreationTime.Ticks, (ulong)dirInfo.LastWriteTime.Ticks, (ulong)dirInfo.LastAccessTime.Ticks);
                                    itm.Permissions = FetchPermissions(source);
                                    mSqlCloudDrive.AccessDatabase(itm, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                                }
                                else
                                {
                                    FileInfo fileInfo = new FileInfo(source);
                                    var itm = new SqlItemQueue.SQLiteCloudDriveItem(id, parentId, fileInfo.Name, (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.SymbolicLinkFile, (uint)fileInfo.Attributes, (ulong)fileInfo.Length, (ulong)fileInfo.CreationTime.Ticks, (ulong)fileInfo.LastWriteTime.Ticks, (ulong)fileInfo.LastAccessTime.Ticks);
                                    mSqlCloudDrive.AccessDatabase(itm, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                                }

                                // resolve the symbolic links final path in UNC format
                                StringBuilder buf = new StringBuilder(mSqlListLimit);
                                // Flags 0 ask for the normalized path with a drive-letter volume
                                // name. A return greater than 0 is taken as success.
                                if (NativeMethods.GetFinalPathNameByHandle(sourceFileHandle, buf, 500, 0) > 0)
                                {
                                    string fullPathbuf = Logging.GetCommonAppPath + "\\" + Path.GetFileName(source) + ".bin";
                                    using (StreamWriter sw = new System.IO.StreamWriter(fullPathbuf))
                                    {
                                        // WriteLine adds a line ending after the path, so the
                                        // uploaded file holds the path followed by a newline.
                                        sw.WriteLine(buf);
                                    }
                                    string id2Save = bbo.UploadFile(fullPathbuf);
                                    if (id2Save != string.Empty)
                                    {
                                        // Stored under the link record's id, so a restore can find
                                        // the path text through its parent.
                                        var item = new SqlItemQueue.SQLiteCloudDriveItem(id2Save, id, Path.GetFileName(fullPathbuf), (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.SymbolicLinkData,
                                                                                          0, (ulong)new FileInfo(fullPathbuf).Length,
                                                                                          0, 0, 0);
                                        mSqlCloudDrive.AccessDatabase(item, SqlItemQueue.DatabaseAccessType.SetSourceItems);
                                    }
                                    File.Delete(fullPathbuf);
                                }
                            }
                        }
                        else
                        {
                            // The error is logged as an HRESULT built from the last Win32 error,
                            // and the method returns -1.
                            mLog.LogError("BackupSymbolicLinkToCloud failed: FSCTL_GET_REPARSE_POINT error=" + Marshal.GetHRForLastWin32Error().ToString() + " for file: " + source);
                            hResult = -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("BackupSymbolicLinkToCloud: FSCTL_GET_REPARSE_POINT exception error=" + ex.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error().ToString() + " file=" + source);
                        hResult = -1;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(outBuffer);
                    }
                }
            }
            return hResult;
        }
        #endregion

        #region Retore from the Cloud
        public int DownloadCloudFile(string fileName, string target)
        {
            // Downloads one cloud item to target and updates the restore counters. It then blocks
            // until mRestorePaused is 1 or -1; -1 returns ERROR_CANCELLED. A failed download or
            // exception still returns 0.
            int hResult = 0;
            ulong i = 0;
            try
            {
                // A result of 0 means the download succeeded; anything else skips the counters and
                // the pause wait.
                if (bbo.DownloadFile(fileName, target) == 0)
                {
                    FileInfo targetFile = new FileInfo(target);
                    RestoreObject.Instance.mFilesRestored++;
                    // The byte count adds the file's length only if the file exists after the
                    // download.
                    RestoreObject.Instance.mBytesRestored += (ulong)((targetFile.Exists) ? new FileInfo(target).Length : 0);
                    RestoreObject.Instance.CopyCallback(fileName, i, i);
                    // Any value other than 1 or -1 keeps the call waiting, checking every 2
                    // seconds.
                    while (RestoreObject.Instance.mRestorePaused != 1)
                    {
                        if (RestoreObject.Instance.mRestorePaused == -1)
                        {
                            hResult = Globals.ERROR_CANCELLED;
                            break;
                        }
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("DownloadCloudFile: File name=" + target + " Exception error=" + ex.Message);
            }
            // Runs after both success and failure, so every call reports its target path to the
            // restore progress.
            RestoreObject.Instance.CopyCallback(target, i, i);
            return hResult;
        }
        /// <summary>
        /// Filled by FillCloudFolderList during GetCloudFolders and replaced on each call,
        /// including recursive ones.
        /// </summary>
        private IList<CloudFolder> cloudItems;
        public struct CloudFolder
        {
            public string id;
            public string path;
            public string database;
        };
        /// <summary>
        /// Set by GetCloudFolders so the callback can build child paths; nested calls overwrite it.
        /// </summary>
        CloudFolder currentFolder;
        public IList<CloudFolder> GetCloudFolders(CloudFolder folder, SqlItemQueue.CloudDriveDataTypes type)
        {
            try
            {
                // Both fields must be set before the query because the callback reads
                // currentFolder and appends to cloudItems.
                currentFolder = folder;
                cloudItems = new List<CloudFolder>();
                int itemCount = 0;
                SqlItemQueue.SQLiteCloudDrive sqlCloudDrive = new SqlItemQueue.SQLiteCloudDrive(folder.database, mLog);
                sqlCloudDrive.mCallback = FillCloudFolderList;
                // Children of folder.id of the requested type are returned in path order, each
                // through FillCloudFolderList.
                sqlCloudDrive.GetFolderChildItems(folder.id, (ushort)type, SqlItemQueue.DatabaseQueryOrder.OrderByPath, ref itemCount);
            }
            catch (Exception ex)
            {
                mLog.LogError("GetCloudFolders: Exception error=" + ex.Message + " for folder -> " + folder.path);
            }
            // The returned list is the field itself, so a later call replaces what this reference
            // held for the caller only by reassigning the field, not by clearing this list.
            return cloudItems;
        }
        public int FillCloudFolderList(SqlItemQueue.SQLiteCloudDriveItem msg, string database)
        {
            int hResult = 0;
            try
            {
                // Builds the local restore path from the parent's path: "D:\Restore" and "docs"
                // give "D:\Restore\docs".
                var item = new CloudFolder
                {
                    id = msg.Id,
                    path = currentFolder.path + "\\" + msg.FileName,
                    database = database
                };
                cloudItems.Add(item);
            }
            catch (Exception ex)
            {
                mLog.LogError("FillCloudFolderList: Exception=" + ex.Message);
                hResult = -1;
            }
            return hResult;
        }
        public void CreateRestoreFolder(string source, string target, string database)
        {
            string path = string.Empty;
            SqlItemQueue.SQLiteCloudDrive sqlCloudDrive = new SqlItemQueue.SQLiteCloudDrive(database, mLog);
            // Looks up the stored path for the source id as a directory record, then creates the
            // matching local folders under target.
            sqlCloudDrive.GetSqlParentPath(source, (ushort)SqlItemQueue.SQLiteFiles.SourceTypes.Directory, ref path);
            // Both paths get a trailing backslash so CreateMissingFolders receives folder-style
            // paths.
            RestoreObject.Instance.CreateMissingFolders(path + "\\", target + "\\");
        }
        public int DownloadCloudFolder(string source, string target, string database)
        {
            int hResult = 0;
            try
            {
                // Creates this level's local folders before any child is downloaded into them.
                CreateRestoreFolder(source, target, database);
                var item = new CloudFolder
                {
                    id = source,
                    path = target,
                    database = database
                };
                // Subfolders are fetched and downloaded first, each recursively, before this
                // folder's files.
                GetCloudFolders(item, SqlItemQueue.CloudDriveDataTypes.Folders);
                if (cloudItems != null)
                {
                    // The recursive calls replace the cloudItems field, but this foreach keeps
                    // enumerating the list it started with.
                    foreach (var folder in cloudItems)
                    {
                        hResult = DownloadCloudFolder(folder.id, folder.path, database);
                        if (hResult == Globals.ERROR_CANCELLED)
                            break;
                    }
                }

                item = new CloudFolder
                {
                    id = source,
                    path = target,
                    database = database
                };
                // Fetched again after the recursion, because the subfolder calls replaced
                // cloudItems.
                GetCloudFolders(item, SqlItemQueue.CloudDriveDataTypes.Files);
                // Files are skipped after a cancel; any other subfolder result still lets them
                // download.
                if (cloudItems != null && hResult != Globals.ERROR_CANCELLED)
                {
                    foreach (var file in cloudItems)
                    {
                        hResult = DownloadCloudFile(file.id, file.path);
                        if (hResult == Globals.ERROR_CANCELLED)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("DownloadCloudFolder: Exception error=" + ex.Message);
            }
            return hResult;
        }
        #endregion

        public int DeleteCloudFile(string fileName, string cloudid)
        {
            // The index file is updated only when the cloud delete returned 0. The method returns
            // 0 either way.
            if (bbo.DeleteFile(fileName, cloudid) == 0)
            {
                // delete id reference in file locker
                string filename = Path.GetDirectoryName(fileName) + "\\~sr.xml";
                // The index is "~sr.xml" in the file's own directory.
                if (File.Exists(filename))
                {
                    XDocument doc = XDocument.Load(filename);
                    // The root must be named cloudfiles, otherwise Element returns null and the
                    // call throws. Only the first element whose id matches is removed.
                    doc.Element("cloudfiles").Descendants().Where(p => (string)p.Attribute("id") == cloudid).FirstOrDefault()?.Remove();
                    doc.Save(filename);
                }
            }
            return 0;
        }

        public int DeleteCloudFolder(string folderName)
        {
            // folderName must end with a backslash, because "~sr.xml" and file names are appended
            // to it directly; the recursive call below adds one.
            if (Directory.Exists(folderName))
            {
                // Every file listed in the index is deleted from the cloud using the folder path
                // plus its name attribute and its id. Entries missing either attribute are skipped
                // silently.
                if (File.Exists(folderName + "~sr.xml"))
                {
                    XDocument doc = XDocument.Load(folderName + "~sr.xml");
                    foreach (XElement folder in doc.Descendants("cloudfiles"))
                    {
                        try
                        {
                            foreach (XElement file in folder.Nodes())
                            {
                                try
                                {
                                    string filename = file.Attribute("name").Value;
                                    string id = file.Attribute("id").Value;
                                    bbo.DeleteFile(folderName + filename, id);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                try
                {
                    // recursively delete the children
                    foreach (var folder in new DirectoryInfo(folderName).GetDirectories().ToList().OrderBy(d => d.Name))
                    {
                        // Children are handled before this folder's own index and directory are
                        // removed.
                        DeleteCloudFolder(folder.FullName + "\\");
                    }

                    File.Delete(folderName + "~sr.xml");
                    // The non-recursive delete fails if anything else remains in the folder; the
                    // error is only logged and 0 is still returned.
                    Directory.Delete(folderName, false);
                }
                catch (Exception ex)
                {
                    mLog.LogError("DeleteCloudFolder: Delete folder error=" + ex.Message);
                }
            }
            return 0;
        }

        private void CopyCallback(string fileName, ulong totalFileSize, ulong totalBytesTransferred)
        {
            // Bytes and the call counter grow on every call; a message goes out only when the
            // counter reaches 18, and then the counter resets to 0.
            mBytesBackedUp += totalBytesTransferred;
            mProgressUpdateCounter++;
            if (mProgressUpdateCounter == ProgressFrequency)
            {
                mFileProgress.value = mCurrentJobItem;
                // An empty name keeps the previous file name in the message, which BackupSqlList's
                // end-of-item call relies on.
                if (fileName != string.Empty)
                {
                    mFileProgress.filename = fileName;
                }
                mFileProgress.bytesBackedup = mBytesBackedUp;
                mFileProgress.filesBackedup = mFilesBackedUp;

                // Backup progress is sent through the restore object's pipe.
                RestoreObject.Instance.mRestorePipe.SendMessage(mFileProgress);
                mProgressUpdateCounter = 0;
            }
        }
    }
}
