using System;
using System.Buffers;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Microsoft.Win32.SafeHandles;

using BackupUtilities;
using File = Alphaleonis.Win32.Filesystem.File;

namespace BackupEngine
{
    //*******************************************************************************************
    // Class to back up data.
    //
    public class BackupData
    {
        /// <summary>
        /// Block size for the direct BackupRead loop in BackupFileNoQueue, and the spare room added
        /// on top of the bytes still expected when BackupFile sizes the last or only piece of a
        /// file.
        /// </summary>
        public const int BUFFER_SIZE = 65536;  //64K
        /// <summary>
        /// Bytes added to a file's size in BackupFile when working out how much BackupRead may
        /// return for it, since that output carries stream headers and security data besides the
        /// file contents; it is also used as the capacity of the final-path buffer in
        /// BackupSymbolicLink.
        /// </summary>
        public const int FILE_META_ADJUST = 500;

        // Reparse tags handled by BackupSymbolicLink
        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        private const uint IO_REPARSE_TAG_WCI = 0x80000018;
        private const uint IO_REPARSE_TAG_APPEXECLINK = 0x8000001B;
        /// <summary>
        /// The sixteen CLOUD constants differ only in their fourth hex digit from the right;
        /// BackupSymbolicLink accepts each of them, leaves CLOUD_4 alone and copies file content
        /// first only for CLOUD_6.
        /// </summary>
        private const uint IO_REPARSE_TAG_CLOUD = 0x9000001A;
        private const uint IO_REPARSE_TAG_CLOUD_1 = 0x9000101A;
        private const uint IO_REPARSE_TAG_CLOUD_2 = 0x9000201A;
        private const uint IO_REPARSE_TAG_CLOUD_3 = 0x9000301A;
        private const uint IO_REPARSE_TAG_CLOUD_4 = 0x9000401A;
        private const uint IO_REPARSE_TAG_CLOUD_5 = 0x9000501A;
        private const uint IO_REPARSE_TAG_CLOUD_6 = 0x9000601A;
        private const uint IO_REPARSE_TAG_CLOUD_7 = 0x9000701A;
        private const uint IO_REPARSE_TAG_CLOUD_8 = 0x9000801A;
        private const uint IO_REPARSE_TAG_CLOUD_9 = 0x9000901A;
        private const uint IO_REPARSE_TAG_CLOUD_A = 0x9000A01A;
        private const uint IO_REPARSE_TAG_CLOUD_B = 0x9000B01A;
        private const uint IO_REPARSE_TAG_CLOUD_C = 0x9000C01A;
        private const uint IO_REPARSE_TAG_CLOUD_D = 0x9000D01A;
        private const uint IO_REPARSE_TAG_CLOUD_E = 0x9000E01A;
        private const uint IO_REPARSE_TAG_CLOUD_F = 0x9000F01A;

        // Buffer queue max size, config value is in MB
        public int mFileBufferSize = BackupConfig.Instance.ConfigBackupReadQueueBufSize * 1024 * 1024;

        // Pool of file read buffers
        public ArrayPool<byte> mBufferPool = ArrayPool<byte>.Create(BackupConfig.Instance.ConfigBackupReadQueueBufSize * 1024 * 1024, BackupConfig.Instance.ConfigBackupReadQueueLimit);

        /// <summary>
        /// Pause and cancel flags shared by every thread. Each copy loop waits in 2-second sleeps
        /// while mBackupPaused is 1, and mBackupCancelled is read only inside these waits, where a
        /// value of 1 ends the wait with Constants.ERROR_CANCELLED.
        /// </summary>
        public static int mBackupPaused = 0;
        public static int mBackupCancelled = 0;
        /// <summary>
        /// Callers pass the name being copied and the byte count of the latest write, not a running
        /// total.
        /// </summary>
        public delegate void ProgressRoutineDelegate(string fileName, ulong totalBytesTransferred);
        /// <summary>
        /// Raised after each successful write in both copy paths and forwarded to
        /// RestoreEncryptedRAW for encrypted files; it is invoked directly, so a subscriber must be
        /// attached before any copy starts.
        /// </summary>
        public static event ProgressRoutineDelegate ProgressRoutine;

        // Hash of file IDs to track links
        Hashtable mHardLinkHash = new Hashtable();

        // Destination file and backup context shared by the pieces of a queued file
        private SafeFileHandle mDstHandle;
        /// <summary>
        /// Set when BackupQueueFile receives a SmallFile or FirstPiece, reused by the Piece items
        /// that follow, and released and closed when the SmallFile or LastPiece is done, so at most
        /// one destination file is in progress at a time.
        /// </summary>
        private IntPtr mDstContext;

        /// <summary>
        /// The single shared object handed out by Inst.
        /// </summary>
        private static BackupData Instance;

        /// <summary>
        /// Private so that callers go through Inst, which creates the object on first use.
        /// </summary>
        private BackupData()
        {
        }

        /// <summary>
        /// Returns the shared object and creates it when none exists yet. The setter replaces it,
        /// and assigning null makes the next get build a fresh one with an empty hard link table
        /// and the configured buffer sizes.
        /// </summary>
        public static BackupData Inst
        {
            get
            {
                if (Instance == null)
                {
                    Instance = new BackupData();
                }
                return BackupData.Instance;
            }
            set
            {
                BackupData.Instance = value;
            }
        }

        //-------------------------------------------------------------------------------------------
        public void SetQueueBufferSize(int bufferSize)
        {
            // Takes a size in megabytes and stores it in bytes, so 16 becomes 16,777,216.
            // BackupFile compares the remaining bytes against this value to choose between one
            // whole piece and split pieces. The argument must stay below 2048 for the product to
            // fit in an int. The pool in mBufferPool keeps the maximum array length it was created
            // with and is not resized here.
            mFileBufferSize = bufferSize * 1024 * 1024;
        }


        //-------------------------------------------------------------------------------------------
        // Backup a file without buffering queue. Set useWin8CreateFile to not buffer if file opened
        // is on a network share and Win 8 or greater OS.
        public unsafe int BackupFileNoQueue(string sourceFile, string destFile, ref ulong fileSize, bool useWin8CreateFile = false)
        {
            // Copies one file directly, without the queue, and returns 0, a Win32 error code, or
            // Constants.ERROR_CANCELLED. fileSize is set from the source's size, or to 0 when the
            // file becomes a hard link to an earlier copy. New multi-link files are recorded in
            // mHardLinkHash, which BackupFile and BackupQueueFile also use.
            int retVal = 0;
            SafeFileHandle hSrc = null;
            SafeFileHandle hDst = null;
            // Filled from the open source handle; its times, attributes, link count and file ID
            // are still used after the handles close.
            NativeMethods.BY_HANDLE_FILE_INFORMATION fileinfo = new NativeMethods.BY_HANDLE_FILE_INFORMATION();
            try
            {
                // Open source file
                try
                {
                    // Backup semantics and ACCESS_SYSTEM_SECURITY let the security data of the
                    // file be read along with its contents; OpenFile makes one retry with the \\?\
                    // prefix before this handle is checked.
                    hSrc = OpenFile(sourceFile, NativeMethods.FileAccessAPI.GENERIC_READ | NativeMethods.FileAccessAPI.ACCESS_SYSTEM_SECURITY, FileShare.ReadWrite
                        , IntPtr.Zero, FileMode.Open, NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FileFlags.FILE_FLAG_SEQUENTIAL_SCAN, useWin8CreateFile);
                    if (hSrc.IsInvalid)
                    {
                        // The error code comes from the last of the two open attempts made in
                        // OpenFile.
                        retVal = Marshal.GetLastWin32Error();
                        BackupObject.mLog.LogError("BackupFileNoQueue: Error -> CreateFile source GetLastError=" + retVal.ToString() + " file=" + sourceFile);
                        return retVal;
                    }
                }
                catch (Exception e)
                {
                    retVal = Marshal.GetLastWin32Error();
                    BackupObject.mLog.LogError("BackupFileNoQueue: Error -> CreateFile source section exception error=" + e.Message + ", GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
                    return retVal;
                }

                // Get file info
                try
                {
                    NativeMethods.GetFileInformationByHandle(hSrc, out fileinfo);
                    // The size arrives as two 32-bit halves. For example, FileSizeHigh 1 and
                    // FileSizeLow 16 give 4,294,967,312 bytes.
                    fileSize = ((ulong)fileinfo.FileSizeHigh << 32) + fileinfo.FileSizeLow;
                }
                catch (Exception e)
                {
                    hSrc.Close();
                    retVal = Marshal.GetLastWin32Error();
                    BackupObject.mLog.LogError("BackupFileNoQueue: Error -> GetFileInfo exception error=" + e.Message + ", GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
                    return retVal;
                }

                // Encrypted files are handled separately: they are exported raw into destFile +
                // ".tmp" and then imported from that temp file into destFile.
                if ((fileinfo.FileAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
                {
                    hSrc.Close();

                    // Forwarding ProgressRoutine lets the encrypted copy report progress to the
                    // same subscribers.
                    RestoreEncryptedRAW encryptedRaw = new RestoreEncryptedRAW();
                    encryptedRaw.ProgressRoutine += new RestoreEncryptedRAW.ProgressRoutineDelegate(ProgressRoutine);
                    FileStream temp = null;
                    try
                    {
                        // FileMode.Create truncates any leftover temp file of the same name.
                        temp = new FileStream(destFile + ".tmp", FileMode.Create);
                        encryptedRaw.BackupEFS(sourceFile, temp, ref fileSize);
                    }
                    catch (Exception e)
                    {
                        retVal = Marshal.GetLastWin32Error();
                        BackupObject.mLog.LogError("BackupFileNoQueue: Error -> Create encrypted temp file section exception error=" + e.Message + ", GetLastWin32Error=" + retVal.ToString());
                    }
                    finally
                    {
                        if (temp != null)
                        {
                            temp.Flush();
                            temp.Close();
                        }
                    }

                    // The import runs only when the export finished without an exception.
                    if (retVal == 0)
                    {
                        FileStream dest = null;
                        try
                        {
                            dest = new FileStream(destFile + ".tmp", FileMode.Open);
                            encryptedRaw.Restore(dest, destFile);
                            dest.Close();
                        }
                        catch (Exception e)
                        {
                            retVal = Marshal.GetLastWin32Error();
                            BackupObject.mLog.LogError("BackupFileNoQueue: Error -> Copy encrypted temp file section exception error=" + e.Message + ", GetLastWin32Error=" + retVal.ToString());
                        }
                        finally
                        {
                            if (dest != null)
                            {
                                dest.Close();
                                // The temp file is deleted whenever it could be reopened, whether
                                // or not Restore succeeded.
                                File.Delete(destFile + ".tmp");
                            }
                        }
                    }

                    // After an encrypted file, a pause holds the method here until the backup is
                    // resumed or cancelled. On cancel, ERROR_CANCELLED is returned, and the
                    // attribute step is skipped because hDst is still null.
                    while (mBackupPaused == 1)
                    {
                        if (mBackupCancelled == 1)
                        {
                            retVal = Constants.ERROR_CANCELLED;
                            break;
                        }
                        Thread.Sleep(2000);
                    }
                }
                else
                {
                    // A file with more than one link is copied only once: the first name reached
                    // is copied and remembered, and every later name with the same file ID becomes
                    // a hard link to that copy.
                    if (fileinfo.NumberOfLinks > 1)
                    {
                        // The 64-bit file ID is built from its halves in the same way as the size,
                        // and it is the same whichever link name was used to open the file.
                        ulong fileId = ((ulong)fileinfo.FileIndexHigh << 32) + fileinfo.FileIndexLow;
                        if (mHardLinkHash[fileId] != null)
                        {
                            // No data is copied for a link, so the reported size is 0.
                            fileSize = 0;
                            NativeMethods.HardLinkInfo linkInfo = (NativeMethods.HardLinkInfo)mHardLinkHash[fileId];
                            // The stored name is the destination the first link was copied to.
                            string fileName = linkInfo.fileName;
                            // CreateHardLink takes the new name first and the existing file
                            // second, so destFile becomes another name for the earlier destination
                            // copy.
                            if (NativeMethods.CreateHardLink(destFile, fileName, IntPtr.Zero))
                            {
                                // Decrements the remaining-link count read from the entry and
                                // removes the entry once that count reaches 0.
                                linkInfo.linkCount--;
                                if (linkInfo.linkCount == 0)
                                {
                                    mHardLinkHash.Remove(fileId);
                                }
                                // Returning here skips opening hDst. The finally block closes only
                                // hSrc, and the attribute step after it is not reached.
                                return retVal;
                            }
                            else
                            {
                                retVal = Marshal.GetLastWin32Error();
                                BackupObject.mLog.LogError("BackupFileNoQueue: Createhardlink error=" + retVal.ToString() + " " + fileName + " -> " + destFile);
                                return retVal;
                            }

                        }
                        else
                        {
                            NativeMethods.HardLinkInfo linkInfo = new NativeMethods.HardLinkInfo();
                            linkInfo.fileId = fileId;
                            // First time this ID is seen: the destination name is stored along
                            // with how many other links remain, so a file with 3 links stores 2
                            // here.
                            linkInfo.linkCount = fileinfo.NumberOfLinks - 1;
                            linkInfo.fileName = destFile;
                            mHardLinkHash.Add(fileId, linkInfo);
                        }
                    }

                    try
                    {
                        // Create destination file
                        hDst = OpenFile(destFile, NativeMethods.FileAccessAPI.GENERIC_ALL, FileShare.None
                            , IntPtr.Zero, FileMode.Create, NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FileFlags.FILE_FLAG_SEQUENTIAL_SCAN
                            | NativeMethods.FileFlags.SECURITY_CONTEXT_TRACKING | NativeMethods.FileFlags.SECURITY_EFFECTIVE_ONLY, useWin8CreateFile);
                        // The destination is created or truncated with no sharing while it is
                        // written. If it cannot be opened, the source is closed and the error is
                        // returned before any data moves.
                        if (hDst.IsInvalid)
                        {
                            hSrc.Close();
                            retVal = Marshal.GetLastWin32Error();
                            BackupObject.mLog.LogError("BackupFileNoQueue: Error -> CreateFile target GetLastWin32Error=" + retVal.ToString() + " file=" + destFile);
                            return retVal;
                        }

                        // check for long file name for destination file
                        bool longFileName = destFile[0] == '\\' ? false : true;
                        // BackupRead and BackupWrite each keep their own place in the stream data
                        // between calls, starting from IntPtr.Zero. Each context must be released
                        // by a final call with the abort flag set.
                        IntPtr ctxRead = IntPtr.Zero;
                        IntPtr ctxWrite = IntPtr.Zero;

                        // init
                        int bytesRead = 0;
                        int bytesWritten = 0;
                        ulong cumulativeBytesWritten = 0;

                        byte[] buffer = new byte[BUFFER_SIZE];

                        // One 64K buffer is pinned for the whole loop, so both native calls
                        // receive a stable pointer, and each round trip moves at most BUFFER_SIZE
                        // bytes.
                        fixed (byte* pBuffer = &buffer[0])
                        {
                            while (true)
                            {
                                // Polls every 2 seconds while paused. After a cancel, retVal is
                                // set to ERROR_CANCELLED and the loop exits to the read below.
                                while (mBackupPaused == 1)
                                {
                                    if (mBackupCancelled == 1)
                                    {
                                        retVal = Constants.ERROR_CANCELLED;
                                        break;
                                    }
                                    Thread.Sleep(2000);
                                }

                                // BackupRead returns stream headers and security blocks as well as
                                // file data, so the byte counts in this loop can exceed fileSize.
                                // longFileName, which is true unless destFile starts with a
                                // backslash, is passed in the same position to both calls. A
                                // failed read ends the loop with the Win32 error.
                                if (!NativeMethods.BackupRead(hSrc, pBuffer, BUFFER_SIZE, ref bytesRead, false, longFileName, ref ctxRead))
                                {
                                    retVal = Marshal.GetLastWin32Error();
                                    break;
                                }
                                // A read of zero bytes marks the end of the stream data and is the
                                // normal way out of the loop.
                                if (bytesRead == 0)
                                {
                                    break;
                                }

                                // The write consumes exactly the bytes just read, so the
                                // destination receives the stream sections in the same order.
                                if (!NativeMethods.BackupWrite(hDst, pBuffer, bytesRead, ref bytesWritten, false, longFileName, ref ctxWrite))
                                {
                                    retVal = Marshal.GetLastWin32Error();
                                    break;
                                }

                                cumulativeBytesWritten += (ulong)bytesWritten;
                                // Progress is reported once per write with that write's count.
                                ProgressRoutine(sourceFile, (ulong)bytesWritten);
                            }
                            // Takes the extra stream bytes back out of the shared byte total. For
                            // example, with fileSize 1,000 and 1,312 bytes written, 312 is
                            // subtracted from BackupObject.Instance.mBytesBackedUp.
                            if (cumulativeBytesWritten > fileSize)
                            {
                                BackupObject.Instance.mBytesBackedUp -= (cumulativeBytesWritten - fileSize);
                            }

                            // close context
                            NativeMethods.BackupRead(hSrc, null, 0, ref bytesRead, true, longFileName, ref ctxRead);
                            // Both abort calls release their contexts. They also run after a
                            // failed read or write, because those failures only break the loop.
                            NativeMethods.BackupWrite(hDst, null, 0, ref bytesWritten, true, longFileName, ref ctxWrite);
                        }

                        // Set day files last written and last accessed, day file created.
                        NativeMethods.SetFileTime(hDst, ref fileinfo.CreationTime, ref fileinfo.LastAccessTime, ref fileinfo.LastWriteTime);
                        // File times are set after the last write so the data writes do not
                        // overwrite them. Compression is applied through FSCTL_SET_COMPRESSION
                        // only when the source had the Compressed attribute; a failure there is
                        // logged and returned, but the attribute step still runs.
                        if ((fileinfo.FileAttributes & FileAttributes.Compressed) == FileAttributes.Compressed)
                        {
                            try
                            {
                                int BytesReturned = 0;
                                short Status = NativeMethods.COMPRESSION_FORMAT_DEFAULT;
                                int FSCTL_SET_COMPRESSION = 0x9C040;
                                if (NativeMethods.DeviceIoControl2(hDst, FSCTL_SET_COMPRESSION, ref Status, 32, IntPtr.Zero, 0, ref BytesReturned, IntPtr.Zero) == 0)
                                {
                                    retVal = Marshal.GetLastWin32Error();
                                    BackupObject.mLog.LogError("BackupFileNoQueue: Compression section error -> GetLastWin32Error=" + retVal.ToString() + " file=" + destFile);
                                }
                            }
                            catch (Exception e)
                            {
                                retVal = Marshal.GetLastWin32Error();
                                BackupObject.mLog.LogError("BackupFileNoQueue: Compression section exception error=" + e.Message + " -> GetLastWin32Error=" + retVal.ToString() + " file=" + destFile);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception anywhere in the destination section closes both handles and
                        // returns at once, skipping the attribute step.
                        retVal = Marshal.GetLastWin32Error();
                        BackupObject.mLog.LogError("BackupFileNoQueue: BackupRead/Write section exception error=" + e.Message + " -> GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
                        hSrc.Close();
                        hDst.Close();
                        return retVal;
                    }
                }
            }
            catch (Exception e)
            {
                retVal = Marshal.GetLastWin32Error();
                BackupObject.mLog.LogError("BackupFileNoQueue: Open source file section exception error=" + e.Message + " -> GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
            }
            finally
            {
                // The finally block also runs for the early returns inside the try, so the handles
                // are closed on those paths as well.
                if (hDst != null && (!hDst.IsInvalid))
                    hDst.Close();
                if (hSrc != null && (!hSrc.IsInvalid))
                    hSrc.Close();
            }

            try
            {
                // hDst is non-null here only when a destination was opened and its section ran to
                // the end, so encrypted files and later hard links skip this step. It also runs
                // after a failed copy loop, and it changes retVal only if SetAttributes throws.
                if (hDst != null)
                {
                    // File attributes must be set after we close the file
                    File.SetAttributes(destFile, fileinfo.FileAttributes);
                }
            }
            catch (Exception e)
            {
                retVal = Marshal.GetLastWin32Error();
                BackupObject.mLog.LogError("BackupFileNoQueue - SetAttributes section exception error=" + e.Message + " -> GetLastWin32Error=" + retVal.ToString() + " file=" + destFile);
            }

            // Returns 0 on success, otherwise the last error recorded; a later error overwrites an
            // earlier one.
            return retVal;
        }


        //-------------------------------------------------------------------------------------------
        // Enqueue a file to be read asynchronously for backup use, to optimize backup performance.
        // Consumer is QueueObject.PartitionThread.
        // BackupQueueFile is called later to actually back up the file.
        public unsafe int BackupFile(string sourceFile, string destFile, ref ulong fileSize, bool useWin8CreateFile = false)
        {
            // Producer side of the queued copy. It returns 0 or a Win32 error, sets fileSize from
            // the source, and puts encrypted files, later hard links and buffered data pieces on
            // BackupObject.mBackupItemMgr.mBackupItemQueue for BackupQueueFile. A rented buffer
            // travels with its queued item and is returned by BackupQueueFile; on read failures
            // here it is returned before the item is dropped.
            SafeFileHandle hSrc = null;
            NativeMethods.BY_HANDLE_FILE_INFORMATION fileinfo = new NativeMethods.BY_HANDLE_FILE_INFORMATION();
            int retVal = 0;

            try
            {
                // Open source file
                try
                {
                    // The source is opened as in BackupFileNoQueue: backup semantics, shared read
                    // and write, and one retry with the \\?\ prefix inside OpenFile.
                    hSrc = OpenFile(sourceFile, NativeMethods.FileAccessAPI.GENERIC_READ | NativeMethods.FileAccessAPI.ACCESS_SYSTEM_SECURITY, FileShare.ReadWrite
                        , IntPtr.Zero, FileMode.Open, NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FileFlags.FILE_FLAG_SEQUENTIAL_SCAN, useWin8CreateFile);
                    if (hSrc.IsInvalid)
                    {
                        retVal = Marshal.GetLastWin32Error();
                        BackupObject.mLog.LogError("BackupFile: Error -> CreateFile source GetLastError=" + retVal.ToString() + " file=" + sourceFile);
                        return retVal;
                    }
                }
                catch (Exception e)
                {
                    retVal = Marshal.GetLastWin32Error();
                    BackupObject.mLog.LogError("BackupFile: Error -> CreateFile source section exception error=" + e.Message + ", GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
                    return retVal;
                }

                // Get file info
                try
                {
                    NativeMethods.GetFileInformationByHandle(hSrc, out fileinfo);
                    // This size, plus FILE_META_ADJUST, sets how many bytes the read loop expects.
                    fileSize = ((ulong)fileinfo.FileSizeHigh << 32) + fileinfo.FileSizeLow;
                }
                catch (Exception e)
                {
                    hSrc.Close();
                    retVal = Marshal.GetLastWin32Error();
                    BackupObject.mLog.LogError("BackupFile: Error -> GetFileInfo exception error=" + e.Message + ", GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
                    return retVal;
                }

                // Cleared when the file is handed over whole (encrypted) or as a link, so that no
                // data is read here.
                bool useFileQueue = true;
                // Encrypted files are queued with names, size and attributes only and no buffer;
                // BackupQueueFile does the raw export and import itself.
                if ((fileinfo.FileAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
                {
                    // This is encrypted file, queue it for partition thread to process
                    FileQueueItem file = new FileQueueItem
                    {
                        FullSrcName = sourceFile,
                        FullDstName = destFile,
                        FileSize = fileSize,
                        FileAttributes = fileinfo.FileAttributes
                    };
                    BackupObject.mBackupItemMgr.mBackupItemQueue.Enqueue(file);
                    useFileQueue = false;
                }
                else if (fileinfo.NumberOfLinks > 1)
                {
                    // The same file ID as in BackupFileNoQueue. mHardLinkHash is shared with
                    // BackupQueueFile, which reads the entry when it handles the LinkFile item.
                    ulong fileId = ((ulong)fileinfo.FileIndexHigh << 32) + fileinfo.FileIndexLow;
                    // A later link: a LinkFile item carrying the ID halves is queued, so the
                    // consumer can look up the first copy's destination name in mHardLinkHash.
                    if (mHardLinkHash[fileId] != null)
                    {
                        FileQueueItem file = new FileQueueItem
                        {
                            FullSrcName = sourceFile,
                            FullDstName = destFile,
                            FileAttributes = fileinfo.FileAttributes,
                            NumberOfLinks = fileinfo.NumberOfLinks,
                            FileIndexLow = fileinfo.FileIndexLow,
                            FileIndexHigh = fileinfo.FileIndexHigh,
                            PieceType = FilePieceType.LinkFile
                        };
                        BackupObject.mBackupItemMgr.mBackupItemQueue.Enqueue(file);
                        useFileQueue = false;
                        // 0 bytes is being enqueued, just increment the byte count so get accurate file count
                        fileSize = 0;
                    }
                    else
                    {
                        // First link: it is recorded now, at enqueue time, so later names that
                        // reach this producer become LinkFile items.
                        NativeMethods.HardLinkInfo linkInfo = new NativeMethods.HardLinkInfo();
                        linkInfo.fileId = fileId;
                        linkInfo.linkCount = fileinfo.NumberOfLinks - 1;
                        linkInfo.fileName = destFile;
                        mHardLinkHash.Add(fileId, linkInfo);
                    }
                }

                if (useFileQueue)
                {
                    // Enqueue the file for asynchronous backup, to optimize performance.
                    // Consumer is BackupQueueObject.PartitionThread.
                    // Fill queue with file of BUFFER_SIZE bytes at time
                    // Adjust pieces to buffer size of (FILE_META_ADJUST + BUFFER_SIZE).

                    // Total bytes to back up, including the meta adjustment
                    ulong maxBytesToBackup = fileSize + FILE_META_ADJUST;
                    // Bytes of entire file enqueued
                    ulong cumulativeBytesRead = 0;

                    int bytesRead = 0;
                    // Counts pieces enqueued with data; 0 means the next piece is the file's
                    // first.
                    int buffersProcessed = 0;

                    try
                    {
                        // check for long file name for source file
                        bool longFileName = sourceFile[0] == '\\' ? false : true;
                        // One BackupRead context spans all pieces of this file, so each read
                        // continues where the previous piece ended; the abort call after the loop
                        // releases it.
                        IntPtr ctx = IntPtr.Zero;
                        int backupDataChunkSize = 0;
                        // Holds the type of the last piece tried; after the loop it shows whether
                        // the file went out as a single SmallFile.
                        FilePieceType pieceType = FilePieceType.SmallFile;

                        // Each pass reads and enqueues one piece. Passes continue only while
                        // pieces are FirstPiece or Piece, or until an end-of-data read or an
                        // error.
                        while (true)
                        {
                            // Unlike the other pause loops, a cancel here also records
                            // ERROR_CANCELLED in the queue's Error, closes the source and returns
                            // at once.
                            while (mBackupPaused == 1)
                            {
                                if (mBackupCancelled == 1)
                                {
                                    retVal = Constants.ERROR_CANCELLED;
                                    BackupObject.mBackupItemMgr.mBackupItemQueue.Error = retVal;
                                    hSrc.Close();
                                    return retVal;
                                }
                                Thread.Sleep(2000);
                            }

                            // Size of piece of file being enqueued
                            ulong fileBufferSize = maxBytesToBackup - cumulativeBytesRead;
                            // While more than mFileBufferSize bytes are still expected, each piece
                            // is exactly mFileBufferSize; the rest goes in one final read with
                            // BUFFER_SIZE to spare. With mFileBufferSize 4,194,304 and a
                            // 10,000,000-byte file, 10,000,500 bytes are expected. If each read
                            // fills its buffer, the pieces are a FirstPiece and a Piece of
                            // 4,194,304 each, then a LastPiece with room for 1,611,892 + 65,536 =
                            // 1,677,428 bytes.
                            if (fileBufferSize > (ulong)(mFileBufferSize))
                            {
                                backupDataChunkSize = mFileBufferSize;
                                // Has has this piece of a big file been enqueued?
                                pieceType = buffersProcessed == 0 ? FilePieceType.FirstPiece : FilePieceType.Piece;
                            }
                            else
                            {
                                // A file that fits in one read: for 1,000 bytes, 1,500 are
                                // expected, giving a single SmallFile read of up to 67,036 bytes.
                                // The cast fits because fileBufferSize is at most mFileBufferSize
                                // in this branch.
                                backupDataChunkSize = (int)fileBufferSize + BUFFER_SIZE;
                                pieceType = buffersProcessed == 0 ? FilePieceType.SmallFile : FilePieceType.LastPiece;
                            }

                            // Every piece carries the destination name, size, attributes and
                            // times, because the consumer finishes the file from whichever piece
                            // is last and needs them there.
                            FileQueueItem file = new FileQueueItem
                            {
                                FullDstName = destFile,
                                FileSize = fileSize,
                                FileAttributes = fileinfo.FileAttributes,
                                CreationTime = fileinfo.CreationTime,
                                LastAccessTime = fileinfo.LastAccessTime,
                                LastWriteTime = fileinfo.LastWriteTime,
                                PieceType = pieceType
                            };

                            // On hard link, set the link info
                            if (fileinfo.NumberOfLinks > 1)
                            {
                                // Source name and link fields are filled only for multi-link
                                // files; other pieces leave FullSrcName unset.
                                file.FullSrcName = sourceFile;
                                file.NumberOfLinks = fileinfo.NumberOfLinks;
                                file.FileIndexLow = fileinfo.FileIndexLow;
                                file.FileIndexHigh = fileinfo.FileIndexHigh;
                            }

                            // Rent the buffer and read into that buffer
                            try
                            {
                                // Rent may return an array longer than requested, so the real
                                // length of a piece is kept in BufferSize and only that many bytes
                                // are written later.
                                file.BufferPool = mBufferPool.Rent(backupDataChunkSize);
                                // Pinning the rented array gives BackupRead a stable pointer for
                                // the read.
                                fixed (byte* pBuffer = &file.BufferPool[0])
                                {
                                    // Read file
                                    if (!NativeMethods.BackupRead(hSrc, pBuffer, backupDataChunkSize, ref bytesRead, false, longFileName, ref ctx))
                                    {
                                        // On a failed read the buffer goes straight back to the
                                        // pool and the loop ends; pieces already enqueued stay on
                                        // the queue.
                                        retVal = Marshal.GetLastWin32Error();
                                        mBufferPool.Return(file.BufferPool);
                                        file.BufferPool = null;
                                        break;
                                    }

                                    if (bytesRead == 0)
                                    {
                                        // EOF processing -- no more bytes to backup
                                        mBufferPool.Return(file.BufferPool);
                                        // A zero-byte read leaves nothing to enqueue. For a
                                        // SmallFile, nothing at all is queued and 0 is returned.
                                        // After earlier pieces, a bufferless LastPiece is queued
                                        // so the consumer still releases the write context and
                                        // closes the destination.
                                        file.BufferPool = null;

                                        // Single piece file that was fully backed up
                                        if (pieceType == FilePieceType.SmallFile) 
                                        {
                                            break;
                                        }

                                        // At this point a piece or big file was backup fully. 
                                        // Last piece to backup of multi piece file was fully backup
                                        file.PieceType = FilePieceType.LastPiece;
                                        // This LastPiece has BufferPool null, which
                                        // BackupQueueFile checks before writing.
                                        retVal = BackupObject.mBackupItemMgr.mBackupItemQueue.Enqueue(file);
                                        break;
                                    }

                                    // Reading file -- there's more bytes to backup
                                    buffersProcessed++;
                                    // Counts stream bytes, headers included, and drives the size
                                    // choice for the next piece.
                                    cumulativeBytesRead += (ulong)bytesRead;
                                    // The bytes actually read, which can be fewer than the rented
                                    // length.
                                    file.BufferSize = bytesRead;

                                    // Queue up backup for file buffer of small file or the first big file buffers
                                    retVal = BackupObject.mBackupItemMgr.mBackupItemQueue.Enqueue(file);
                                    // A non-zero Enqueue result ends the loop with that code. A
                                    // SmallFile or LastPiece is final by size, so no end-of-data
                                    // read follows it.
                                    if (retVal != 0 || pieceType == FilePieceType.SmallFile || pieceType == FilePieceType.LastPiece)
                                        break;

                                    // pieceType == FirstPiece or Piece, loop around (again) and queue backup the rest of the big data file buffers
                                }
                            }
                            catch (Exception e)
                            {
                                // The buffer is returned only if it was rented before the
                                // exception, then the method returns.
                                retVal = Marshal.GetLastWin32Error();
                                BackupObject.mLog.LogError("BackupRead - BackupRead/Write section exception error=" + e.Message + " -> GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
                                if (file.BufferPool != null)
                                {
                                    mBufferPool.Return(file.BufferPool);
                                    file.BufferPool = null;
                                }
                                return retVal;
                            }
                        }

                        // close context
                        NativeMethods.BackupRead(hSrc, null, 0, ref bytesRead, true, longFileName, ref ctx);

                        // Adjust for hitting piece meta or small file meta adjustment
                        if (pieceType != FilePieceType.SmallFile && cumulativeBytesRead > fileSize && (cumulativeBytesRead - fileSize) <= BackupObject.Instance.mBytesBackedUp)
                        {
                            // Removes the stream overhead from the shared total for split files.
                            // If a 10,000,000-byte file produced 10,000,400 bytes of reads, 400 is
                            // subtracted. The last condition keeps the total from going below
                            // zero. Single-piece files are corrected in BackupQueueFile instead.
                            BackupObject.Instance.mBytesBackedUp -= (cumulativeBytesRead - fileSize);
                        }
                    }
                    catch (Exception e)
                    {
                        retVal = Marshal.GetLastWin32Error();
                        BackupObject.mLog.LogError("BackupRead - BackupRead/Write section exception error=" + e.Message + " -> GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
                        return retVal;
                    }
                }
            }
            catch (Exception e)
            {
                retVal = Marshal.GetLastWin32Error();
                BackupObject.mLog.LogError("BackupRead - Open source file section exception error=" + e.Message + " -> GetLastWin32Error=" + retVal.ToString() + " file=" + sourceFile);
            }
            finally
            {
                // The source handle is closed here on every path that reaches the finally block,
                // including the early returns inside the try.
                if (hSrc != null && (!(hSrc.IsInvalid)))
                    hSrc.Close();
            }
            // 0 means everything for this file was queued; the data may not have been written yet.
            return retVal;
        }


        //-------------------------------------------------------------------------------------------
        // Dequeue a file from the backup queue and write it out to the destination location
        // to execute the backup. (The queue is loaded asynchronously in BackupFile.)
        // This method is *only called* from PartitionThread of BackupQueueObject about 
        // the partition to be backed up.
        public unsafe int BackupQueueFile(FileQueueItem file)
        {
            // Consumer side: handles one queued item and returns 0 or a Win32 error. Encrypted
            // items are copied whole, LinkFile items become hard links, and data pieces are
            // written with BackupWrite into mDstHandle using mDstContext, which persist across
            // calls from the first piece of a file to its last.
            int ret = 0;
            // Encrypted files follow the same temp-file route as in BackupFileNoQueue; BackupEFS
            // updates file.FileSize through ref.
            if ((file.FileAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
            {
                RestoreEncryptedRAW encryptedRaw = new RestoreEncryptedRAW();
                encryptedRaw.ProgressRoutine += new RestoreEncryptedRAW.ProgressRoutineDelegate(ProgressRoutine);
                FileStream temp = null;
                try
                {
                    temp = new FileStream(file.FullDstName + ".tmp", FileMode.Create);
                    encryptedRaw.BackupEFS(file.FullSrcName, temp, ref file.FileSize);
                }
                catch (Exception e)
                {
                    ret = Marshal.GetLastWin32Error();
                    BackupObject.mLog.LogError("BackupQueueFile: Error -> Create encrypted temp file section exception error=" + e.Message + ", GetLastWin32Error=" + ret.ToString());
                }
                finally
                {
                    if (temp != null)
                    {
                        temp.Flush();
                        temp.Close();
                    }
                }

                if (ret == 0)
                {
                    FileStream dest = null;
                    try
                    {
                        dest = new FileStream(file.FullDstName + ".tmp", FileMode.Open);
                        encryptedRaw.Restore(dest, file.FullDstName);
                        dest.Close();
                    }
                    catch (Exception e)
                    {
                        ret = Marshal.GetLastWin32Error();
                        BackupObject.mLog.LogError("BackupQueueFile: Error -> Copy encrypted temp file section exception error=" + e.Message + ", GetLastWin32Error=" + ret.ToString());
                    }
                    finally
                    {
                        if (dest != null)
                        {
                            dest.Close();
                            File.Delete(file.FullDstName + ".tmp");
                        }
                    }
                }

                while (mBackupPaused == 1)
                {
                    if (mBackupCancelled == 1)
                    {
                        ret = Constants.ERROR_CANCELLED;
                        break;
                    }
                    Thread.Sleep(2000);
                }
            }
            else
            {
                // A LinkFile item copies no data. The destination becomes a hard link to the name
                // stored when the first link's data was queued.
                if (file.PieceType == FilePieceType.LinkFile)
                {
                    try
                    {
                        ulong fileId = ((ulong)file.FileIndexHigh << 32) + file.FileIndexLow;
                        // When no entry exists for the ID, the item fails. ret is then whatever
                        // the last Win32 error was, not a code produced by this check.
                        if (mHardLinkHash[fileId] == null)
                        {
                            ret = Marshal.GetLastWin32Error();
                            BackupObject.mLog.LogError("BackupQueueFile: Createhardlink not found error=" + ret.ToString() + " " + file.FullSrcName + " -> " + file.FullDstName);
                            return ret;
                        }
                        NativeMethods.HardLinkInfo linkInfo = (NativeMethods.HardLinkInfo)mHardLinkHash[fileId];
                        string fileName = linkInfo.fileName;
                        // Same argument order as in BackupFileNoQueue: the new name first, the
                        // existing copy second.
                        if (NativeMethods.CreateHardLink(file.FullDstName, fileName, IntPtr.Zero))
                        {
                            linkInfo.linkCount--;
                            if (linkInfo.linkCount == 0)
                            {
                                mHardLinkHash.Remove(fileId);
                            }
                            return ret;
                        }
                        else
                        {
                            ret = Marshal.GetLastWin32Error();
                            BackupObject.mLog.LogError("BackupQueueFile: Createhardlink error=" + ret.ToString() + " " + fileName + " -> " + file.FullDstName);
                            return ret;
                        }
                    }
                    catch (Exception e)
                    {
                        BackupObject.mLog.LogError("BackupQueueFile: Error -> Hardlink section exception error=" + e.Message + " -> GetLastError=" + Marshal.GetLastWin32Error().ToString() + " " + file.FullSrcName);
                        ret = 0;
                    }
                }

                try
                {
                    // Only the first piece of a file creates the destination and resets the write
                    // context; Piece and LastPiece items reuse the handle and context left by
                    // earlier calls. OpenFile is called here without the CreateFile2 path.
                    if (file.PieceType == FilePieceType.SmallFile || file.PieceType == FilePieceType.FirstPiece)
                    {
                        // Large filenames: use back slash '\' + back slash '\' +  '?' + back slash '\'.
                        //      "If you use the "\\?\" prefix with a relative path, the relative path is always
                        //      limited to a total of MAX_PATH characters."

                        mDstHandle = OpenFile(file.FullDstName, NativeMethods.FileAccessAPI.GENERIC_ALL, FileShare.None
                                , IntPtr.Zero, FileMode.Create, NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FileFlags.FILE_FLAG_SEQUENTIAL_SCAN
                                | NativeMethods.FileFlags.SECURITY_CONTEXT_TRACKING | NativeMethods.FileFlags.SECURITY_EFFECTIVE_ONLY, false);
                        if (mDstHandle.IsInvalid)
                        {
                            // The piece's buffer goes back to the pool before this early return so
                            // that it is not lost.
                            mBufferPool.Return(file.BufferPool);
                            file.BufferPool = null;
                            ret = Marshal.GetLastWin32Error();
                            BackupObject.mLog.LogError("BackupQueueFile: Error -> CreateFile target GetLastWin32Error=" + ret.ToString() + " file=" + file.FullDstName);
                            return ret;
                        }
                        // Each new destination needs a fresh context; keeping the previous file's
                        // context would continue its stream state.
                        mDstContext = IntPtr.Zero;
                    }

                    // True unless the destination starts with a backslash; it is passed to
                    // BackupWrite in the same position as in the other copy loops.
                    bool longFileName = file.FullDstName[0] == '\\' ? false : true;

                    int bytesWritten = 0;
                    // A cancel during this wait sets ret to ERROR_CANCELLED. The write below still
                    // runs, and the non-zero ret then skips progress, file times, compression and
                    // attributes.
                    while (mBackupPaused == 1)
                    {
                        if (mBackupCancelled == 1)
                        {
                            ret = Constants.ERROR_CANCELLED;
                            break;
                        }
                        Thread.Sleep(2000);
                    }

                    try
                    {
                        // The bufferless LastPiece queued at end of data skips the write and only
                        // finishes the file.
                        if (file.BufferPool != null)
                        {
                            fixed (byte* pBuffer = &file.BufferPool[0])
                            {
                                // Writes only BufferSize bytes, the count read into this piece,
                                // even if the rented array is longer.
                                if (!NativeMethods.BackupWrite(mDstHandle, pBuffer, file.BufferSize, ref bytesWritten, false, longFileName, ref mDstContext))
                                {
                                    ret = Marshal.GetLastWin32Error();
                                    BackupObject.mLog.LogError("BackupQueueFile: Error -> BackupWrite GetLastWin32Error=" + ret.ToString() + " file=" + file.FullDstName);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        BackupObject.mLog.LogError("BackupQueueFile: Error -> BackupWrite section exception error=" + e.Message + " -> GetLastError=" + Marshal.GetLastWin32Error().ToString() + " " + file.FullSrcName);
                    }
                    finally
                    {
                        // The buffer returns to the pool after every write attempt, successful or
                        // not, and the field is cleared so it cannot be returned twice.
                        if (file.BufferPool != null)
                        {
                            mBufferPool.Return(file.BufferPool);
                            file.BufferPool = null;
                        }
                    }

                    // For a SmallFile, bytesWritten is cut back to the file size before progress
                    // is reported. With FileSize 1,000 and BufferSize 1,312, 312 is subtracted and
                    // 1,000 is reported. Split files get this correction in BackupFile.
                    if (file.PieceType == FilePieceType.SmallFile) 
                    {
                        // remove "read adjustment" because all backup file pieces read (inc 500 extra) and not yet written
                        bytesWritten -= (int)(file.BufferSize - (long)file.FileSize);
                    }

                    // Progress here reports the destination name, not the source.
                    if (ret == 0)
                        ProgressRoutine(file.FullDstName, (ulong)bytesWritten);

                    // The last piece of a file releases the write context, sets times, compression
                    // and attributes, and closes the destination, so the next SmallFile or
                    // FirstPiece starts clean.
                    if (file.PieceType == FilePieceType.SmallFile || file.PieceType == FilePieceType.LastPiece)
                    {
                        // close context
                        NativeMethods.BackupWrite(mDstHandle, null, 0, ref bytesWritten, true, file.FullDstName[0] == '\\' ? false : true, ref mDstContext);

                        // The metadata steps run only when this piece was written without error.
                        if (ret == 0)
                        {
                            // Times come from the queued item, captured from the source when the
                            // pieces were enqueued.
                            NativeMethods.SetFileTime(mDstHandle, ref file.CreationTime, ref file.LastAccessTime, ref file.LastWriteTime);
                            if ((file.FileAttributes & FileAttributes.Compressed) == FileAttributes.Compressed)
                            {
                                try
                                {
                                    int BytesReturned = 0;
                                    short Status = NativeMethods.COMPRESSION_FORMAT_DEFAULT;
                                    int FSCTL_SET_COMPRESSION = 0x9C040;
                                    if (NativeMethods.DeviceIoControl2(mDstHandle, FSCTL_SET_COMPRESSION, ref Status, 32, IntPtr.Zero, 0, ref BytesReturned, IntPtr.Zero) == 0)
                                    {
                                        ret = Marshal.GetLastWin32Error();
                                        BackupObject.mLog.LogError("BackupQueueFile - Compression section error -> GetLastWin32Error=" + ret.ToString() + " file=" + file.FullDstName);
                                    }
                                }
                                catch (Exception e)
                                {
                                    ret = Marshal.GetLastWin32Error();
                                    BackupObject.mLog.LogError("BackupQueueFile - Compression section exception error=" + e.Message + " -> GetLastWin32Error=" + ret.ToString() + " file=" + file.FullDstName);
                                }
                            }

                            // Attributes are applied by path, using the value captured at enqueue
                            // time.
                            File.SetAttributes(file.FullDstName, file.FileAttributes);
                        }

                        // Closing is left to the final piece, so a FirstPiece or Piece keeps the
                        // handle open for the next call.
                        if (mDstHandle != null) mDstHandle.Close();
                    }

                }
                catch (Exception e)
                {
                    // Any other exception is logged and reported as the last Win32 error. If the
                    // write section was reached, its finally block has already returned the
                    // buffer.
                    ret = Marshal.GetLastWin32Error();
                    BackupObject.mLog.LogError("BackupQueueFile: Exception error=" + e.Message + " -> GetLastWin32Error=" + ret.ToString() + " file=" + file.FullDstName);
                }
            }

            return ret;
        }



        //-------------------------------------------------------------------------------------------
        // Open or create directory or file -- retry with the long path prefix on failure
        public unsafe SafeFileHandle OpenFile(string fileName, NativeMethods.FileAccessAPI desiredAccess, FileShare shareMode, IntPtr secAttrib, FileMode createDisp, NativeMethods.FileFlags flags, bool useWin8CreateFile)
        {
            // The returned handle may be invalid; callers check IsInvalid and read
            // Marshal.GetLastWin32Error for the reason.
            SafeFileHandle hFile = null;

            // The CreateFile2 path passes the flags inside the extended parameters struct rather
            // than as a separate argument.
            if (useWin8CreateFile)
            {
                // Open or create the file
                // This is the prefer method for Win8 and greater.
                NativeMethods.CREATEFILE2_EXTENDED_PARAMETERS param = new NativeMethods.CREATEFILE2_EXTENDED_PARAMETERS();
                // nSize must hold the struct's own size, computed here with sizeof, which needs
                // the unsafe context.
                param.nSize = sizeof(NativeMethods.CREATEFILE2_EXTENDED_PARAMETERS);
                param.nFileFlags = (int)flags;
                int tryCount = 2;
                do
                {
                    hFile = NativeMethods.CreateFile2(fileName, desiredAccess, shareMode, createDisp, ref param);
                    // If the open failed, try again with the long path prefix.
                    // 1. file name less than MAX_PATH, just open file.
                    // 2. filename greater than MAX_PATH, us special file open name.
                    fileName = @"\\?\" + fileName;
                } while ((hFile.IsInvalid) && (--tryCount != 0));
            }
            else
            {
                // Open or create the file
                // This is the old preferred Win7 and less method.
                int tryCount = 2;
                do
                {
                    // Same two-try scheme with CreateFile; secAttrib is not passed on, and the
                    // call always uses IntPtr.Zero for security attributes.
                    hFile = NativeMethods.CreateFile(fileName, desiredAccess, shareMode, IntPtr.Zero, createDisp, flags, IntPtr.Zero);
                    // If the open failed, try again with the long path prefix.
                    // 1. file name less than MAX_PATH, just open file.
                    // 2. filename greater than MAX_PATH, use special file open name.
                    fileName = @"\\?\" + fileName;
                } while ((hFile.IsInvalid) && (--tryCount != 0));
            }
            // After two failures, the handle from the prefixed attempt is returned.
            return hFile;
        }

        //------------------------------------------------------------------------------
        // Back up source symbolic link to dest. File or folder determines to backup 
        // reparse point or just placing symbolic link.
        //
        public int BackupSymbolicLink(string source, string dest, bool isDir, Logging log)
        {
            // Recreates the reparse point at source in the tree under dest. It returns 0 for mount
            // points and symlinks and 1 for other handled tags. It returns -1 when reading the
            // reparse data or creating the fallback link fails. It returns 0 when the source
            // cannot be opened or carries CLOUD_4.
            int retVal = 0;
            // FILE_FLAG_OPEN_REPARSE_POINT opens the link itself rather than what it points to,
            // and the handle is released by using on every path.
            using (SafeFileHandle handle = NativeMethods.CreateFile(source, 0, FileShare.Read, IntPtr.Zero, FileMode.Open,
                    NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FileFlags.FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
            {
                if (!handle.IsInvalid)
                {
                    NativeMethods.REPARSE_DATA_BUFFER reparseData = new NativeMethods.REPARSE_DATA_BUFFER();
                    // The output buffer is sized to the managed REPARSE_DATA_BUFFER layout, so
                    // only reparse data that fits in that struct can be read.
                    int reparseDataSize = Marshal.SizeOf(typeof(NativeMethods.REPARSE_DATA_BUFFER));
                    IntPtr pBuffer = Marshal.AllocHGlobal(reparseDataSize);
                    try
                    {
                        int bytesReturned = 0;
                        if (NativeMethods.DeviceIoControl(handle, NativeMethods.FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, pBuffer, reparseDataSize, ref bytesReturned, IntPtr.Zero) != 0)
                        {
                            // The raw bytes are copied into the struct so that the tag and data
                            // length can be checked in managed code.
                            reparseData = (NativeMethods.REPARSE_DATA_BUFFER)Marshal.PtrToStructure(pBuffer, reparseData.GetType());
                            // Tags listed here, plus the literal 68, are recreated as reparse
                            // points; any other tag goes to the symbolic-link step below.
                            if (reparseData.ReparseTag == IO_REPARSE_TAG_MOUNT_POINT ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_WCI ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_APPEXECLINK ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_1 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_2 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_3 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_4 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_5 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_6 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_7 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_8 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_9 ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_A ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_B ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_C ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_D ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_E ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_F ||
                                reparseData.ReparseTag == IO_REPARSE_TAG_SYMLINK ||
                                reparseData.ReparseTag == 68)
                            {
                                // CLOUD_4 entries are skipped: nothing is written to the
                                // destination and 0 is returned.
                                if (reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_4)
                                {
                                    // cloud reparse files should all be zero bytes, 
                                    // so replace it with other "cloud" better restore methods
                                }
                                else
                                {
                                    // Symbolic link
                                    bool overwrite = true;

                                    // Use relative path.
                                    string dstSource = dest + source.Substring(3) + "\\1";

                                    // Destination paths drop the first three characters of source,
                                    // a drive root such as C:\, so C:\data\link under dest D:\bk\
                                    // becomes D:\bk\data\link; folders pass that path with \1
                                    // appended to CreateMissingFolders.
                                    if (isDir)
                                    {
                                        // Backup folders
                                        BackupObject.Instance.CreateMissingFolders(source + "\\1", dstSource);
                                    }
                                    else
                                    {
                                        // Files
                                        // Only this cloud type gets its content backed up before the reparse point is set
                                        overwrite = reparseData.ReparseTag == IO_REPARSE_TAG_CLOUD_6;

                                        // Backup target
                                        string fileName = dest + source.Substring(3);
                                        // For files, the parent folders are created first. Only
                                        // CLOUD_6 also has its content copied with
                                        // BackupFileNoQueue, and that file is then opened with
                                        // FileMode.Open below; other tags create an empty file
                                        // with FileMode.Create.
                                        BackupObject.Instance.CreateMissingFolders(source, fileName);

                                        if (overwrite)
                                        {
                                            ulong fileSize = 0;
                                            // The result and size of this copy are not used; the
                                            // reparse point is set below either way.
                                            BackupFileNoQueue(source, fileName, ref fileSize, false);
                                        }
                                    }

                                    // For directories overwrite stays true, so an existing folder
                                    // at that path is opened with FileMode.Open.
                                    using (SafeFileHandle dstHandle = NativeMethods.CreateFile((dest + source.Substring(3)), NativeMethods.FileAccessAPI.GENERIC_WRITE, FileShare.Read, IntPtr.Zero,
                                            overwrite ? FileMode.Open : FileMode.Create, NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FileFlags.FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
                                    {
                                        IntPtr pData = IntPtr.Zero;
                                        int nDataLen = 0;

                                        // The whole struct is marshalled into unmanaged memory,
                                        // but only the header and the data length are passed to
                                        // FSCTL_SET_REPARSE_POINT.
                                        pData = Marshal.AllocHGlobal(Marshal.SizeOf(reparseData));
                                        // The 8 bytes are the reparse header ahead of the data: a
                                        // 4-byte tag, a 2-byte data length and 2 reserved bytes. A
                                        // data length of 100 therefore sends 108 bytes.
                                        nDataLen = reparseData.ReparseDataLength + 8;
                                        // false for fDeleteOld because the fresh allocation holds
                                        // no earlier struct to free.
                                        Marshal.StructureToPtr(reparseData, pData, false);
                                        try
                                        {
                                            if (NativeMethods.DeviceIoControl(dstHandle,
                                                                    NativeMethods.FSCTL_SET_REPARSE_POINT,
                                                                     pData, nDataLen, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero) == 0)
                                            {
                                                // A failed set is only logged; retVal is still
                                                // decided by the tag on the next line.
                                                log.LogError("BackupSymbolicLink: FSCTL_SET_REPARSE_POINT error=" + Marshal.GetHRForLastWin32Error().ToString() + " for file: " + source);
                                            }
                                            // Mount points and symlinks count as 0; other
                                            // recreated tags return 1, so the caller can tell the
                                            // two groups apart.
                                            retVal = ((reparseData.ReparseTag == IO_REPARSE_TAG_MOUNT_POINT || reparseData.ReparseTag == IO_REPARSE_TAG_SYMLINK) ? 0 : 1);
                                        }
                                        catch (Exception e)
                                        {
                                            log.LogError("BackupSymbolicLink: FSCTL_SET_REPARSE_POINT exception error=" + e.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error().ToString() + " file=" + source);
                                            retVal = -1;
                                        }
                                        finally
                                        {
                                            // Frees the copy made for the set call; pBuffer from
                                            // the get call is freed in the outer finally.
                                            Marshal.FreeHGlobal(pData);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Other tags are recreated as a plain symbolic link to the
                                // source's final path instead of copying their reparse data.
                                log.LogError("BackupSymbolicLink: Default to RP_SYMBOLICLINK for reparse type: 0x" + reparseData.ReparseTag.ToString("x8") + " -> " + source);

                                // Assume mapped drive symbolic link -- RP_SYMBOLICLINK to target cloud source and target path (assume 500 is enough)
                                StringBuilder targetSource = new StringBuilder(FILE_META_ADJUST);
                                // The final path is resolved from the handle opened on the link
                                // itself; a 0 result leaves retVal at 0 and creates nothing.
                                if (NativeMethods.GetFinalPathNameByHandle(handle, targetSource, 500, 0) > 0)
                                {
                                    // The link is created at the source path under the destination
                                    // folder, and points at the resolved final path of the source.
                                    source = dest + source.Remove(0, 3);
                                    // Only attempt to create file or directory
                                    try
                                    {
                                        // The link is created as a directory link when isDir is
                                        // set, otherwise as a file link.
                                        if (!NativeMethods.CreateSymbolicLink(source, targetSource.ToString(), isDir ? NativeMethods.SYMBOLIC_LINK_FLAG_DIRECTORY : 0))
                                        {
                                            log.LogError("BackupSymbolicLink: CreateSymbolicLink error=" + Marshal.GetHRForLastWin32Error().ToString() + " for file: " + source);
                                            retVal = -1;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        log.LogError("BackupSymbolicLink: CreateSymbolicLink exception error=" + e.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error().ToString() + " file=" + source);
                                        retVal = -1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A failed FSCTL_GET_REPARSE_POINT is logged with its HRESULT and
                            // returns -1.
                            log.LogError("BackupSymbolicLink failed: FSCTL_GET_REPARSE_POINT error=" + Marshal.GetHRForLastWin32Error().ToString() + " for file: " + source);
                            retVal = -1;
                        }
                    }
                    catch (Exception e)
                    {
                        log.LogError("BackupSymbolicLink: FSCTL_GET_REPARSE_POINT exception error=" + e.Message + " -> GetLastWin32Error=" + Marshal.GetLastWin32Error().ToString() + " file=" + source);
                        retVal = -1;
                    }
                    finally
                    {
                        // pBuffer is freed on every path once it has been allocated, including
                        // after exceptions.
                        Marshal.FreeHGlobal(pBuffer);
                    }
                }
            }
            return retVal;
        }
    }

}
