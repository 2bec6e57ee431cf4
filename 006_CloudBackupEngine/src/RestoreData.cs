/*
 * Restores one backed-up file to a destination path and reports progress through the static
 * ProgressRoutine event. An encrypted source goes through RestoreEncryptedRAW, which exports it to
 * a temporary file and imports it from there. Any other source is copied chunk by chunk with
 * BackupRead/BackupWrite, then gets its times, compression and attributes. Pause and cancel come
 * from the shared RestoreObject.Instance.mRestorePaused flag, which WaitWhilePaused polls before
 * each chunk and once after an encrypted restore.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BackupUtilities;
using BackupEngine;
using CloudBackupEngine;
using Microsoft.Win32.SafeHandles;
using File = Alphaleonis.Win32.Filesystem.File;

namespace BackupUtilities.SQLLite
{
    //*******************************************************************************************
    // Class to restore backed up data: the restore counterpart of BackupData.
    //
    public class RestoreData
    {
        /// <summary>
        /// Each BackupRead call fills at most this many bytes, so ProgressRoutine fires about once
        /// per 64K chunk written.
        /// </summary>
        public const int BUFFER_SIZE = 65536;  //64K

        /// <summary>
        /// totalFileSize is the source size from the file information; the encrypted path always
        /// passes 0 for it.
        /// </summary>
        public delegate void ProgressRoutineDelegate(string fileName, ulong totalFileSize, ulong totalBytesTransferred);
        public static event ProgressRoutineDelegate ProgressRoutine;

        private static Logging mLog = new Logging(Logging.LogFile.Restore);

        //-------------------------------------------------------------------------------------------
        // Restore one file with its times and attributes; EFS files are restored raw. Returns 0 or
        // a Win32 error code (1223 when the restore is cancelled) and sets fileSize from the source.
        public unsafe int RestoreFile(string sourceFile, string destFile, ref ulong fileSize, bool useWin8CreateFile)
        {
            int retVal = 0;
            SafeFileHandle hSrc = null;
            SafeFileHandle hDst = null;
            // Declared outside the try so its attributes are still readable for SetAttributes
            // after the handles are closed.
            NativeMethods.BY_HANDLE_FILE_INFORMATION fileinfo = new NativeMethods.BY_HANDLE_FILE_INFORMATION();
            try
            {
                // FILE_FLAG_BACKUP_SEMANTICS lets the file be opened for backup reads, and
                // ACCESS_SYSTEM_SECURITY lets BackupRead include the system ACL with the security
                // data.
                hSrc = BackupData.Inst.OpenFile(sourceFile, NativeMethods.FileAccessAPI.GENERIC_READ | NativeMethods.FileAccessAPI.ACCESS_SYSTEM_SECURITY, FileShare.ReadWrite,
                    IntPtr.Zero, FileMode.Open, NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS | NativeMethods.FileFlags.FILE_FLAG_SEQUENTIAL_SCAN, useWin8CreateFile);
                if (hSrc.IsInvalid)
                {
                    retVal = Marshal.GetLastWin32Error();
                    mLog.LogError("RestoreFile: Error -> CreateFile source GetLastError=" + retVal.ToString() + " file=" + sourceFile);
                    return retVal;
                }
                NativeMethods.GetFileInformationByHandle(hSrc, out fileinfo);
                // Joins the two 32-bit halves; for example, High=1 and Low=16 gives 4294967312.
                fileSize = ((ulong)fileinfo.FileSizeHigh << 32) + fileinfo.FileSizeLow;

                if ((fileinfo.FileAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
                {
                    // The source handle is closed here because RestoreEncryptedRAW opens the file
                    // by name.
                    hSrc.Close();
                    // The raw encrypted stream is exported to destFile + ".tmp" and imported into destFile.
                    RestoreEncryptedRAW encryptedRaw = new RestoreEncryptedRAW();
                    // Adapts the two-argument raw progress to this class's event, with the total
                    // size given as 0.
                    encryptedRaw.ProgressRoutine += (name, transferred) => ProgressRoutine?.Invoke(name, 0, transferred);
                    using (FileStream temp = new FileStream(destFile + ".tmp", FileMode.Create))
                    {
                        if (!encryptedRaw.BackupEFS(sourceFile, temp, ref fileSize))
                            retVal = Marshal.GetLastWin32Error();
                    }
                    if (retVal == 0)
                    {
                        using (FileStream temp = new FileStream(destFile + ".tmp", FileMode.Open))
                        {
                            if (!encryptedRaw.Restore(temp, destFile))
                                retVal = Marshal.GetLastWin32Error();
                        }
                    }
                    // The temporary file is deleted whether the export or the import failed or
                    // not.
                    File.Delete(destFile + ".tmp");
                    if (retVal == 0)
                        retVal = WaitWhilePaused();
                    return retVal;
                }

                // FileMode.Create overwrites any existing destination, and FileShare.None keeps
                // others out until the handle closes.
                hDst = BackupData.Inst.OpenFile(destFile, NativeMethods.FileAccessAPI.GENERIC_ALL, FileShare.None, IntPtr.Zero, FileMode.Create, NativeMethods.FileFlags.FILE_FLAG_BACKUP_SEMANTICS
                    | NativeMethods.FileFlags.FILE_FLAG_SEQUENTIAL_SCAN | NativeMethods.FileFlags.SECURITY_CONTEXT_TRACKING | NativeMethods.FileFlags.SECURITY_EFFECTIVE_ONLY, useWin8CreateFile);
                if (hDst.IsInvalid)
                {
                    retVal = Marshal.GetLastWin32Error();
                    mLog.LogError("RestoreFile: Error -> CreateFile target GetLastWin32Error=" + retVal.ToString() + " file=" + destFile);
                    return retVal;
                }

                // Security and alternate streams are copied with the data, as the backup made them.
                IntPtr ctxRead = IntPtr.Zero;
                IntPtr ctxWrite = IntPtr.Zero;
                int bytesRead = 0;
                int bytesWritten = 0;
                ulong cumulativeBytesWritten = 0;
                byte[] buffer = new byte[BUFFER_SIZE];
                // Pins the buffer so the native calls can write through pBuffer without the GC
                // moving it.
                fixed (byte* pBuffer = &buffer[0])
                {
                    // A cancel ends the loop with retVal 1223, but file times and compression
                    // below are still applied; only SetAttributes is skipped.
                    while ((retVal = WaitWhilePaused()) == 0)
                    {
                        // The sixth argument, processSecurity, is true, so the stream includes the
                        // ACL data along with the file contents.
                        if (!NativeMethods.BackupRead(hSrc, pBuffer, BUFFER_SIZE, ref bytesRead, false, true, ref ctxRead))
                        {
                            retVal = Marshal.GetLastWin32Error();
                            break;
                        }
                        // Zero bytes read marks the end of the backup stream and leaves retVal at
                        // 0.
                        if (bytesRead == 0)
                            break;
                        if (!NativeMethods.BackupWrite(hDst, pBuffer, bytesRead, ref bytesWritten, false, true, ref ctxWrite))
                        {
                            retVal = Marshal.GetLastWin32Error();
                            break;
                        }
                        // The total counts BackupRead stream bytes, including stream headers and
                        // security data, so it can go above fileSize.
                        cumulativeBytesWritten += (ulong)bytesWritten;
                        ProgressRoutine?.Invoke(sourceFile, fileSize, cumulativeBytesWritten);
                    }
                    // close contexts
                    NativeMethods.BackupRead(hSrc, null, 0, ref bytesRead, true, true, ref ctxRead);
                    // The abort calls free the contexts the earlier calls allocated and run after
                    // any break out of the loop.
                    NativeMethods.BackupWrite(hDst, null, 0, ref bytesWritten, true, true, ref ctxWrite);
                }

                // Set after all the writes, since writing data would otherwise update the last
                // write time.
                NativeMethods.SetFileTime(hDst, ref fileinfo.CreationTime, ref fileinfo.LastAccessTime, ref fileinfo.LastWriteTime);
                if ((fileinfo.FileAttributes & FileAttributes.Compressed) == FileAttributes.Compressed)
                {
                    int BytesReturned = 0;
                    short Status = NativeMethods.COMPRESSION_FORMAT_DEFAULT;
                    int FSCTL_SET_COMPRESSION = 0x9C040;
                    // A compression failure is only logged and leaves retVal unchanged.
                    if (NativeMethods.DeviceIoControl2(hDst, FSCTL_SET_COMPRESSION, ref Status, 32, IntPtr.Zero, 0, ref BytesReturned, IntPtr.Zero) == 0)
                        mLog.LogError("RestoreFile: Compression error -> GetLastWin32Error=" + Marshal.GetLastWin32Error().ToString() + " file=" + destFile);
                }
            }
            catch (Exception e)
            {
                // retVal then holds an HRESULT rather than a Win32 error code.
                retVal = Marshal.GetHRForException(e);
                mLog.LogError("RestoreFile: Exception error=" + e.Message + " -> error=" + retVal.ToString() + " file=" + sourceFile);
            }
            finally
            {
                if (hDst != null && !hDst.IsInvalid)
                    hDst.Close();
                if (hSrc != null && !hSrc.IsInvalid)
                    hSrc.Close();
            }

            try
            {
                // File attributes must be set after we close the file
                if (retVal == 0 && hDst != null)
                    File.SetAttributes(destFile, fileinfo.FileAttributes);
            }
            catch (Exception e)
            {
                retVal = Marshal.GetHRForException(e);
                mLog.LogError("RestoreFile: SetAttributes exception error=" + e.Message + " file=" + destFile);
            }
            return retVal;
        }

        //-------------------------------------------------------------------------------------------
        // Waits while the restore is paused (RestoreObject.mRestorePaused 0); returns 1223 once it
        // is cancelled (-1), else 0.
        private static int WaitWhilePaused()
        {
            // Any value other than 1 or -1 keeps waiting; with the 2-second sleep, a resume or
            // cancel can take up to 2 seconds to be noticed.
            while (RestoreObject.Instance.mRestorePaused != 1)
            {
                if (RestoreObject.Instance.mRestorePaused == -1)
                    return Globals.ERROR_CANCELLED;
                Thread.Sleep(2000);
            }
            return 0;
        }
    }
}
