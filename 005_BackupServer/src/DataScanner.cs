/*
 * Counts the files, folders and bytes that a backup job or a restore would process, then reports
 * the totals over the service pipe as "files folders bytes". A job scan walks each configured
 * source item, applying the job's exclusions. A restore scan reads the restore job XML and walks
 * either local paths or folders held in cloud-drive SQLite databases. All traversal methods add to
 * the same instance totals and the same hard-link table, and nothing in the class resets them. A
 * cancelled scan returns ERROR_CANCELLED up the recursion, which suppresses the final pipe
 * message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using Microsoft.Win32.SafeHandles;
using Alphaleonis.Win32;
using BackupEngine;
using BackupServer;
using BackupUtilities;
using CloudBackupEngine;
using Thread = System.Threading.Thread;
using ThreadStart = System.Threading.ThreadStart;
using File=Alphaleonis.Win32.Filesystem.File;
using FileAttributes = System.IO.FileAttributes;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using Path=Alphaleonis.Win32.Filesystem.Path;

namespace BackupServer
{
public class DataScanner
  {
  /// <summary>
  /// Set once per job item in TraverseJobs and read by RecurseJobFolders for both file and folder
  /// exclusion checks during that item's walk.
  /// </summary>
  private bool mCheckExclusions = false;
  /// <summary>
  /// The three totals only grow; they are sent together once a scan finishes without cancellation.
  /// </summary>
  private uint mFileTotal = 0;
  private ulong mByteTotal = 0;
  private uint mFolderTotal = 0;
  /// <summary>
  /// Keyed by the 64-bit file index of a multiply-linked file, so the first link found adds the
  /// file's size and later links to the same index add nothing.
  /// </summary>
  private Hashtable mHardLinkHash = new Hashtable();
  /// <summary>
  /// Job configuration singleton, indexed by job guid; TraverseJobs stores the current item's
  /// exclusion entry on it for RecurseJobFolders to read.
  /// </summary>
  private static BackupConfig mBackupConfig = BackupConfig.Instance;
  private static Logging mLog = new Logging(Logging.LogFile.Service);
  private string mCurrentDatabase = String.Empty;

  /// <summary>
  /// Scratch state for the cloud walk: GetCloudFolders sets both fields and the FillCloudFolderList
  /// callback appends to cloudItems, so readers must use the list before the next GetCloudFolders
  /// call replaces it.
  /// </summary>
  private CloudFolder currentFolder;
  private IList<CloudFolder> cloudItems;

  /// <summary>
  /// One child row from a cloud-drive database: its id, a path built from the parent path plus file
  /// name, the database file, and the size in bytes.
  /// </summary>
  public struct CloudFolder
    {
    public string id;
    public string path;
    public string database;
    public ulong size;
    }

  /// <summary>
  /// Returns 0 at once; the real result arrives later as a pipe message from the worker thread. An
  /// empty guid selects the restore scan, and the catch only covers thread creation and start.
  /// </summary>
  public int DataScannerThreadStart(Guid jobGuid)
    {
    try
      {
      if (jobGuid != Guid.Empty)
        {
        Thread t = new Thread(() => TraverseJobs(jobGuid));
        t.Start();
        }
      else // PC restore section here
        {
        Thread t = new Thread(() => TraverseRestore());
        t.Start();
        }
      }
    catch (Exception ex)
      {
      mLog.LogError("DataScanner:DataScannerThreadStart: Exception=" + ex.Message);
      }
    return 0;
    }

  /// <summary>
  /// Scans every source item of the job in order, then reports the totals unless the walk was
  /// cancelled.
  /// </summary>
  public void TraverseJobs(Guid jobGuid)
    {
    int scanReturn = 0;
    try
      {
      for (int i = 0; i < mBackupConfig[jobGuid].numItems; ++i)
        {
        string path = mBackupConfig[jobGuid].ItemArray[i].mSourcePath;
        // A wildcard-free path naming an existing file is counted directly, without exclusion
        // checks or hard-link tracking, and adds no folder.
        if (path.LastIndexOf("*") == -1 && Alphaleonis.Win32.Filesystem.File.Exists(path))
          {
          FileInfo fileInfo = new FileInfo(path);
          mByteTotal += (ulong)fileInfo.Length;
          mFileTotal++;
          continue;
          }
        //remove file spec from path
        path = path.Remove(path.LastIndexOf("\\"), path.Length - path.LastIndexOf("\\"));
        // Path has now lost its last backslash and everything after it, e.g. C:\Data\*.* becomes
        // C:\Data. Exclusions are only checked when the job has at least one exclusion entry.
        mCheckExclusions = (mBackupConfig[jobGuid].ScanExclusions != null && mBackupConfig[jobGuid].ScanExclusions.mExclusionsHash.Count != 0);
        // Picks the exclusion entry stored for this item's folder (key with trailing backslash);
        // it is null when that folder has no entry, which turns off file exclusions in
        // RecurseJobFolders.
        if (mCheckExclusions) mBackupConfig[jobGuid].ScanExclusions.mJes = mBackupConfig[jobGuid].ScanExclusions.mExclusionsHash[path + "\\"] as BackupConfig.JobExcludeStruct;
        try
          {
          // A true result excludes the whole item folder, so it is skipped without adding anything
          // to the totals.
          if (mCheckExclusions && mBackupConfig[jobGuid].ScanExclusions.LookupExclusion("CBS)*&%^%#", path + "\\1", false, true))
            {
            mLog.LogText("TraverseJobs: Drive exclusion -> " + path + "\\");
            continue;
            }
          }
        catch (Exception ex)
          {
          // A failed lookup is only logged; the item is still scanned.
          mLog.LogError("TraverseJobs: Folder exclusion exception=" + ex.Message + "error = " + Marshal.GetHRForException(ex) + " for path: " + path + "\\");
          }
        // Only cancellation stops the loop; an HRESULT from a failed folder walk is kept in
        // scanReturn but does not block later items or the report.
        scanReturn = RecurseJobFolders(path, jobGuid);
        if (scanReturn == Constants.ERROR_CANCELLED) break;
        }
      }
    catch (Exception ex)
      {
      mLog.LogError("DataScanner:TraverseJobs: backup job section -> Exception=" + ex.Message);
      }
    // don't report to interface if scanning has been cancelled
    try
      {
      // A cancelled item ends the loop, so scanReturn keeps ERROR_CANCELLED.
      if (scanReturn != Constants.ERROR_CANCELLED)
        {
        // For example 120 files, 15 folders and 1048576 bytes are sent as "120 15 1048576".
        string totals = mFileTotal.ToString() + " " + mFolderTotal.ToString() + " " + mByteTotal.ToString();
        mLog.LogText("TraverseJobs: Backup data totals=" + totals);
        PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
        msg.message = totals;
        msg.id = PipeServer.MessageFlag.ScanningProcessDone;
        BackupServer.mServicePipe.SendMessage(msg);
        mLog.LogText("TraverseJobs: SendMessage=ScanningProcessDone");
        }
      }
    catch (Exception ex)
      {
      mLog.LogError("DataScanner:TraverseJobs: send message section -> Exception=" + ex.Message);
      }
    }


  /// <summary>
  /// Counts the files of one folder, then recurses into its subfolders. The starting folder itself
  /// is not added to mFolderTotal. Returns 0, ERROR_CANCELLED, or the HRESULT of the last exception
  /// caught.
  /// </summary>
  private int RecurseJobFolders(string sourcePath, Guid jobGuid)
    {
    int hr = 0;
    sourcePath = sourcePath + "\\";
    DirectoryInfo dir = new DirectoryInfo(sourcePath);
    try
      {
      bool checkExclusions = true;
      try
        {
        // File exclusions need both the job-level flag and an entry for the item root; the same
        // entry is then used in every subfolder of that item.
        checkExclusions = mCheckExclusions && mBackupConfig[jobGuid].ScanExclusions.mJes != null;
        }
      catch (Exception ex)
        {
        hr = Marshal.GetHRForException(ex);
        mLog.LogError("RecurseJobFolders: Exclusion exception=" + ex.Message + "error = " + hr + " for path: " + sourcePath);
        }

      // check each of the files and run the calculation on them
      foreach (FileInfo file in dir.EnumerateFiles())
        {
        try
          {
          // If the lookup throws, the error is logged and the file is still counted.
          if (checkExclusions && mBackupConfig[jobGuid].ScanExclusions.mJes.mExcludeLookup(file.FullName, mBackupConfig[jobGuid].ScanExclusions.mJes.mExclusionFile))
            {
            mLog.LogText("RecurseJobFolders: File Exclusion -> " + file.FullName);
            continue;
            }
          }
        catch (Exception ex)
          {
          hr = Marshal.GetHRForException(ex);
          mLog.LogError("RecurseJobFolders: File exclusion exception=" + ex.Message + "error = " + hr + " for path: " + sourcePath);
          }
        // Reparse-point files raise the file count, but their bytes are never added.
        mFileTotal++;
        if ((file.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
          {
          try
            {
            SafeFileHandle hFile = null;
            // Zero access rights with backup semantics is enough to read the file's identity and
            // size. The \\?\ prefix lets the full path exceed the normal length limit.
            using (hFile = NativeMethods.CreateFile(@"\\?\" + file.FullName, (NativeMethods.FileAccessAPI)0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, NativeMethods.FileFlags.BackupSemantics | NativeMethods.FileFlags.SequentialScan, IntPtr.Zero))
              {
              if (hFile.IsInvalid)
                {
                // When the open fails, the size comes from FileInfo.Length instead, and this file
                // gets no hard-link tracking.
                mByteTotal += (ulong)file.Length;
                mLog.LogText("RecurseJobFolders - CreateFile GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + file as string);
                }
              else
                {
                NativeMethods.BY_HANDLE_FILE_INFORMATION objectFileInfo = new NativeMethods.BY_HANDLE_FILE_INFORMATION();
                try
                  {
                  // If this call throws, objectFileInfo keeps its zeroed default, so NumberOfLinks
                  // is 0 and the else branch below adds zero bytes.
                  NativeMethods.GetFileInformationByHandle(hFile, out objectFileInfo);
                  }
                catch (Exception ex)
                  {
                  mLog.LogError("RecurseJobFolders - GetFileInfo exception error=" + ex.Message + ", GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + file.FullName);
                  }
                try
                  {
                  if (objectFileInfo.NumberOfLinks > 1)
                    {
                    // High and low index parts are joined into one key, e.g. high 1 and low 5 give
                    // 4294967301.
                    ulong fileId = ((ulong)objectFileInfo.FileIndexHigh << 32) + objectFileInfo.FileIndexLow;
                    if (mHardLinkHash[fileId] == null)
                      {
                      NativeMethods.HardLinkInfo hl = new NativeMethods.HardLinkInfo();
                      hl.fileId = fileId;
                      // Stores the number of other links still expected, e.g. a file with 3 links
                      // stores 2 when first seen.
                      hl.linkCount = (objectFileInfo.NumberOfLinks - 1);
                      hl.fileName = file.FullName;
                      mHardLinkHash.Add(fileId, hl);
                      // The size is added only when the first link to this file index is met.
                      mByteTotal += ((ulong)objectFileInfo.FileSizeHigh << 32) + objectFileInfo.FileSizeLow;
                      }
                    else
                      {
                      NativeMethods.HardLinkInfo hl = (NativeMethods.HardLinkInfo)mHardLinkHash[fileId];
                      hl.linkCount -= 1; // track how many are left for this file
                      if (hl.linkCount == 0) mHardLinkHash.Remove(fileId);
                      }
                    }
                  else
                    {
                    // A file with a single link is always sized from the handle's high and low
                    // size words.
                    mByteTotal += ((ulong)objectFileInfo.FileSizeHigh << 32) + objectFileInfo.FileSizeLow;
                    }
                  }
                catch (Exception ex)
                  {
                  mLog.LogError("RecurseJobFolders - Hardlink section exception error=" + ex.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + file as string);
                  }
                }
              }
            }
          catch (Exception ex)
            {
            mLog.LogError("RecurseJobFolders - CreateFile section exception error=" + ex.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + file as string);
            }
          }
        }
      }
    catch (Exception ex)
      {
      hr = Marshal.GetHRForException(ex);
      mLog.LogError("RecurseJobFolders: File section -> Exception=" + ex.Message + ", error=" + hr + ", for path: " + sourcePath);
      }
    try
      {
      foreach (DirectoryInfo subDir in dir.EnumerateDirectories())
        {
        // Cancellation is checked before each subfolder, not between files, so a large folder's
        // file loop finishes first.
        if (BackupData.mBackupCancelled == 1)
          {
          hr = Constants.ERROR_CANCELLED;
          break;
          }
        try
          {
          // Folder exclusions match on the folder name and the full path with a trailing
          // backslash. They depend only on mCheckExclusions, so they apply even when no entry
          // exists for the item root.
          if (mCheckExclusions && mBackupConfig[jobGuid].ScanExclusions.LookupExclusion(Path.GetFileName(subDir.FullName), subDir.FullName + "\\", false, true))
            {
            mLog.LogText("RecurseJobFolders: Folder Exclusion -> " + subDir.FullName);
            continue;
            }
          }
        catch (Exception ex)
          {
          hr = Marshal.GetHRForException(ex);
          mLog.LogError("RecurseJobFolders: Folder exclusion exception=" + ex.Message + "error = " + hr + " for path: " + sourcePath);
          }
        // A reparse-point folder is entered and counted only when CheckSymbolicLink accepts its
        // tag; any other reparse folder is skipped entirely.
        if ((subDir.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint
        || CheckSymbolicLink(subDir.FullName))
          {
          mFolderTotal++;
          // A cancelled child ends this level too, so ERROR_CANCELLED climbs back to TraverseJobs.
          if (RecurseJobFolders(subDir.FullName, jobGuid) == Constants.ERROR_CANCELLED)
            {
            hr = Constants.ERROR_CANCELLED;
            break;
            }
          }
        }
      }
    catch (Exception ex)
      {
      hr = Marshal.GetHRForException(ex);
      mLog.LogError("RecurseJobFolders: Folder section -> Exception=" + ex.Message + ", error=" + hr + ", for path: " + sourcePath);
      }
    return hr;
    }

  /// <summary>
  /// Opens the reparse point itself rather than its target and reads its data with
  /// FSCTL_GET_REPARSE_POINT. Returns true only for the two tags tested on the assignment inside
  /// the tag check. An invalid handle, a failed control call or any other tag gives false.
  /// </summary>
  public bool CheckSymbolicLink(string source)
    {
    bool dirResults = false;
    using (SafeFileHandle handle = NativeMethods.CreateFile(source, (NativeMethods.FileAccessAPI)0, FileShare.Read,
                                                            IntPtr.Zero, FileMode.Open,
                                                            NativeMethods.FileFlags.BackupSemantics | NativeMethods.FileFlags.OpenReparsePoint,
                                                            IntPtr.Zero))
      {
      if (!handle.IsInvalid)
        {
        // Copy the reparse data buffer so we know what we are dealing with.
        NativeMethods.REPARSE_DATA_BUFFER outBuffer = new NativeMethods.REPARSE_DATA_BUFFER();

        // Allocate a large buffer to empty current reparse point data, if there's any.
        int outBufferSize = Marshal.SizeOf(typeof(NativeMethods.REPARSE_DATA_BUFFER));
        // The unmanaged buffer is sized to REPARSE_DATA_BUFFER and freed in the finally block,
        // even if the control call or the copy throws.
        IntPtr outBuffer0 = Marshal.AllocHGlobal(outBufferSize);

        try
          {
          // Get information on the Junction.
          int bytesReturned = 0;
          // A nonzero result means success; only then is the buffer copied back into the managed
          // struct.
          if (NativeMethods.DeviceIoControl(handle, NativeMethods.FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, outBuffer0, outBufferSize, ref bytesReturned, IntPtr.Zero) != 0)
            {
            // Put the reparse buffer back to our empty buffer.
            outBuffer = (NativeMethods.REPARSE_DATA_BUFFER)Marshal.PtrToStructure(outBuffer0, outBuffer.GetType());

            if (outBuffer.ReparseTag == 0xA0000003u || // mount point
                outBuffer.ReparseTag == 0x80000018u || // need to include this one for windows 11
                outBuffer.ReparseTag == 0x8000001Bu || // app exec link
                outBuffer.ReparseTag == 0x9000001Au || // cloud files
                outBuffer.ReparseTag == 0x9000101Au ||
                outBuffer.ReparseTag == 0x9000201Au ||
                outBuffer.ReparseTag == 0x9000301Au ||
                outBuffer.ReparseTag == 0x9000401Au ||
                outBuffer.ReparseTag == 0x9000501Au ||
                outBuffer.ReparseTag == 0x9000601Au ||
                outBuffer.ReparseTag == 0x9000701Au ||
                outBuffer.ReparseTag == 0x9000901Au ||
                outBuffer.ReparseTag == 0x9000A01Au ||
                outBuffer.ReparseTag == 0x9000B01Au ||
                outBuffer.ReparseTag == 0x9000C01Au ||
                outBuffer.ReparseTag == 0x9000D01Au ||
                outBuffer.ReparseTag == 0x9000E01Au ||
                outBuffer.ReparseTag == 0x9000F01Au ||
                outBuffer.ReparseTag == 0xA000000Cu)   // symbolic link
              {
              dirResults = (outBuffer.ReparseTag == 0x9000601Au || outBuffer.ReparseTag == 0x9000701Au);
              }
            }
          }
        catch (Exception ex)
          {
          mLog.LogError("CheckSymbolicLink: FSCTL_GET_REPARSE_POINT exception error=" + ex.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error() +" file=" + source);
          }
        finally
          {
          Marshal.FreeHGlobal(outBuffer0);
          }
        }
      }
    return dirResults;
    }

  /// <summary>
  /// Uses the same size and hard-link logic as the job walk, but opens the file with no flags and
  /// no sharing. It never raises mFileTotal; callers do. Returns 0 or the HRESULT of a caught
  /// exception.
  /// </summary>
  public int CheckRestoreFile(FileInfo file)
    {
    int hr = 0;
    try
      {
      SafeFileHandle hFile = null;
      using (hFile = NativeMethods.CreateFile(@"\\?\" + file.FullName, 0, FileShare.None, IntPtr.Zero, FileMode.Open, (NativeMethods.FileFlags)0, IntPtr.Zero))
        {
        if (hFile.IsInvalid)
          {
          // Fallback when the file cannot be opened; if FileInfo also fails, the outer catch sets
          // the returned HRESULT.
          FileInfo f = new FileInfo(file.FullName);
          mByteTotal += (ulong)f.Length;
          }
        else
          {
          NativeMethods.BY_HANDLE_FILE_INFORMATION objectFileInfo = new NativeMethods.BY_HANDLE_FILE_INFORMATION();
          try
            {
            NativeMethods.GetFileInformationByHandle(hFile, out objectFileInfo);
            }
          catch (Exception ex)
            {
            mLog.LogError("CheckRestoreFile - GetFileInfo exception error=" + ex.Message + ", GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + file);
            }
          try
            {
            if (objectFileInfo.NumberOfLinks > 1)
              {
              ulong fileId = ((ulong)objectFileInfo.FileIndexHigh << 32) + objectFileInfo.FileIndexLow;
              if (mHardLinkHash[fileId] == null)
                {
                NativeMethods.HardLinkInfo hl = new NativeMethods.HardLinkInfo();
                hl.fileId = fileId;
                hl.linkCount = (objectFileInfo.NumberOfLinks - 1);
                hl.fileName = file.FullName;
                mHardLinkHash.Add(fileId, hl);
                mByteTotal += ((ulong)objectFileInfo.FileSizeHigh << 32) + objectFileInfo.FileSizeLow;
                }
              else
                {
                NativeMethods.HardLinkInfo hl = (NativeMethods.HardLinkInfo)mHardLinkHash[fileId];
                hl.linkCount -= 1; // track how many are left for this file
                if (hl.linkCount == 0) mHardLinkHash.Remove(fileId);
                }
              }
            else
              {
              mByteTotal += ((ulong)objectFileInfo.FileSizeHigh << 32) + objectFileInfo.FileSizeLow;
              }
            }
          catch (Exception ex)
            {
            mLog.LogError("CheckRestoreFile - Hardlink section exception error=" + ex.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + file as string);
            }
          }
        }
      }
    catch (Exception ex)
      {
      hr = Marshal.GetHRForException(ex);
      mLog.LogError("CheckRestoreFile - CreateFile section exception error=" + ex.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + file as string);
      }
    return hr;
    }


  /// <summary>
  /// Restore counterpart of RecurseJobFolders with no exclusions. The result of CheckRestoreFile is
  /// ignored, and reparse-point folders are never entered or counted.
  /// </summary>
  private int RecurseRestoreFolders(string sourcePath)
    {
    int hr = 0;
    sourcePath = sourcePath + "\\";
    DirectoryInfo dir = new DirectoryInfo(sourcePath);
    try
      {
      // check each of the files and run the calculation on them
      foreach (FileInfo file in dir.EnumerateFiles())
        {
        mFileTotal++;
        CheckRestoreFile(file);
        }
      }
    catch (Exception ex)
      {
      hr = Marshal.GetHRForException(ex);
      mLog.LogError("RecurseRestoreFolders: File section -> Exception=" + ex.Message + ", error=" + hr + ", for path: " + sourcePath);
      }
    try
      {
      foreach (DirectoryInfo subDir in dir.EnumerateDirectories())
        {
        // A value of -1 in the restore object's pause flag stops the walk before the next
        // subfolder.
        if (CloudBackupEngine.RestoreObject.Instance.mRestorePaused == -1) // restore cancelled
          {
          hr = Constants.ERROR_CANCELLED;
          break;
          }
        if ((subDir.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
          {
          mFolderTotal++;
          if (RecurseRestoreFolders(subDir.FullName) == Constants.ERROR_CANCELLED)
            {
            hr = Constants.ERROR_CANCELLED;
            break;
            }
          }
        }
      }
    catch (Exception ex)
      {
      hr = Marshal.GetHRForException(ex);
      mLog.LogError("RecurseRestoreFolders: Folder section -> Exception=" + ex.Message + ", error=" + hr + ", for path: " + sourcePath);
      }
    return hr;
    }

  /// <summary>
  /// Callback run once per row returned by GetFolderChildItems. It builds the child path from
  /// currentFolder, so GetCloudFolders must set that field first. Returns -1 if adding the row
  /// throws.
  /// </summary>
  public int FillCloudFolderList(SqlItemQueue.SQLiteCloudDriveItem msg, string database)
    {
    int hr = 0;
    try
      {
      CloudFolder item = new CloudFolder();
      item.id = msg.Id;
      item.path = currentFolder.path + "\\" + msg.FileName;
      item.size = msg.FileSize;
      item.database = database;
      cloudItems.Add(item);
      }
    catch (Exception ex)
      {
      mLog.LogError("FillCloudFolderList: Exception=" + ex.Message);
      hr = -1;
      }
    return hr;
    }

  /// <summary>
  /// Replaces cloudItems with a new list and fills it through the callback with children of the
  /// given type, sorted by name ascending. If the query throws, the list holds only the rows added
  /// before the error.
  /// </summary>
  private IList<CloudFolder> GetCloudFolders(CloudFolder folder, SqlItemQueue.CloudDriveDataTypes type)
    {
    try
      {
      currentFolder = folder;
      cloudItems = new List<CloudFolder>();

      int hr = 0;
      SqlItemQueue.SQLiteCloudDrive cloudDrive = new SqlItemQueue.SQLiteCloudDrive(folder.database, mLog);

      cloudDrive.mCallback += FillCloudFolderList;
      cloudDrive.GetFolderChildItems(folder.id, (ushort)type, SqlItemQueue.DatabaseQueryOrder.ByNameAsc, ref hr);
      }
    catch (Exception ex)
      {
      mLog.LogError("GetCloudFolders: Exception error=" + ex.Message + " for folder -> " + folder.path);
      }
    return cloudItems;
    }

  /// <summary>
  /// Counts this folder, recurses into its child folders, then adds each child file's database
  /// size. Always returns 0, so a cloud walk cannot report cancellation.
  /// </summary>
  private int RecurseCloudFolders(string folderId, string database)
    {
    int hr = 0;

    mFolderTotal++;
    try
      {
      GetCloudFolders(new CloudFolder() { id = folderId, database = database }, SqlItemQueue.CloudDriveDataTypes.Directory);

      // The foreach keeps the list it started with, even though each recursive call assigns a new
      // list to cloudItems.
      if (cloudItems != null)
        foreach (CloudFolder item in cloudItems)
            RecurseCloudFolders(item.id, database);

      // The files are queried only after all subfolders are done, so cloudItems holds this
      // folder's files when the summing loop runs.
      GetCloudFolders(new CloudFolder() { id = folderId, database = database }, SqlItemQueue.CloudDriveDataTypes.File);

      if (cloudItems != null)
        foreach (CloudFolder item in cloudItems)
            {
            mFileTotal++;
            mByteTotal += item.size;
            }
        }
    catch (Exception ex)
      {
      mLog.LogError("RecurseCloudFolders: Exception error=" + ex.Message);
      }
    return hr;
    }

  /// <summary>
  /// Adds one file's size as stored in the database; the caller counts the file.
  /// </summary>
  public int CheckCloudFile(string fileId, string database)
    {
    SqlItemQueue.SQLiteCloudDrive cloudDrive = new SqlItemQueue.SQLiteCloudDrive(database, mLog);
    mByteTotal += cloudDrive.GetSqlCloudFileSize(fileId);
    return 0;
    }

  /// <summary>
  /// Holds the BackupJobs single-instance lock while reading the restore job file, then reports the
  /// totals unless a walk was cancelled.
  /// </summary>
  public void TraverseRestore()
    {
    int scanReturn = 0;
    try
      {
      // run the scan to get size data - restoring all files included in the restore json file
      string sourceItem = string.Empty;
      string destinItem = string.Empty;

      using (new SingleGlobalInstance("BackupJobs", 3000))
        {
        using (XmlTextReader reader = new XmlTextReader(Logging.GetRestoreJobPath()))
        {
        try
          {
          XmlNode root = null;
          reader.XmlResolver = null;
          reader.WhitespaceHandling = WhitespaceHandling.None;
          reader.MoveToContent();
          XmlDocument doc = new XmlDocument();
                  doc.Load(reader);
          root = doc.DocumentElement["item"];
          // Children of the item element alternate source and destination, so 5 children give the
          // pairs (0,1) and (2,3) and the fifth is ignored.
          for (int i = 0; (i + 1) < root.ChildNodes.Count; i += 2)
            {
            sourceItem = root.ChildNodes[i].InnerText;
            destinItem = root.ChildNodes[i + 1].InnerText;

            mLog.LogText("ItemRestore: source=" + sourceItem);
            mLog.LogText("ItemRestore: destin=" + destinItem);


            // A cloud item is a source that ends in .db3 and contains a drive path.
            bool isDatabase = sourceItem.EndsWith(".db3") && sourceItem.Contains(":\\");

            // A cloud source is a file unless it starts with a single backslash; a local source is
            // a folder only when it ends with a backslash.
            bool isFileItem = isDatabase ? (sourceItem[0] != '\\' || sourceItem[1] == '\\') : !sourceItem.EndsWith(@"\");

            string id = string.Empty;
            string database = string.Empty;

            if (isDatabase)
              {
              string tmpString = sourceItem.Substring(0, sourceItem.Length);
              // The id runs up to two characters before ":\" and the database starts at the drive
              // letter. For example, "ab_C:\d.db3" gives id "ab" and database "C:\d.db3". A
              // leading backslash on folder items is skipped by the start offset of 1.
              id = tmpString.Substring(isFileItem ? 0 : 1, tmpString.IndexOf(@":\") - (isFileItem ? 2 : 3));
              database = tmpString.Substring(tmpString.IndexOf(@":\") - 1);
              }

            if (isFileItem)
              {
              try
                {
                // Whether the check succeeds or throws, the single file is counted once here.
                scanReturn = (isDatabase ? CheckCloudFile(id, database) : CheckRestoreFile(new FileInfo(sourceItem)));
                mFileTotal++;
                }
              catch (Exception ex)
                {
                mLog.LogError("TraverseRestore: Individual file backup exception=" + ex.Message);
                }
              }
            else
              {
              if (isDatabase)
                scanReturn = RecurseCloudFolders(id, database);
              else
                scanReturn = RecurseRestoreFolders(sourceItem);
              }
            // Only a folder walk can return ERROR_CANCELLED here, which ends the loop and
            // suppresses the report.
            if (scanReturn == Constants.ERROR_CANCELLED) break;
            }
          }
        catch (Exception ex)
          {
          mLog.LogError("TraverseRestore: Exception Error=" + ex.Message);
          }
        }
        }
      }
    catch (Exception ex)
      {
      mLog.LogError("TraverseRestore: Exception=" + ex.Message);
      }

    // don't report to interface if scanning has been cancelled
    try
      {
      if (scanReturn != Constants.ERROR_CANCELLED)
        {
        string totals = mFileTotal.ToString() + " " + mFolderTotal.ToString() + " " + mByteTotal.ToString();
        mLog.LogText("TraverseRestore: Backup data totals=" + totals);
        PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
        msg.message = totals;
        // The restore path sends the ScanProcessDone flag, not the ScanningProcessDone flag used
        // by TraverseJobs.
        msg.id = PipeServer.MessageFlag.ScanProcessDone;
        BackupServer.mServicePipe.SendMessage(msg);
        mLog.LogText("TraverseRestore: SendMessage=ScanningProcessDone");
        }
      }
    catch (Exception ex)
      {
      mLog.LogError("DataScanner:TraverseJobs: send message section -> Exception=" + ex.Message);
      }
    }
  }
}
