using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BackupUtilities
{
    /// <summary>
    /// Copies an EFS encrypted file as its raw encrypted stream (BackupEFS into a stream, Restore
    /// from it), so the copy stays encrypted. Restore reports each chunk it writes through
    /// ProgressRoutine.
    /// </summary>
    public class EncryptedRAW
    {
        const uint CREATE_FOR_IMPORT = 1u;
        const Int32 ERROR_SUCCESS = 0;

        private static Logging mLog = new Logging(Logging.LogFile.Backup);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Int32 WriteEncryptedFileRaw([MarshalAs(UnmanagedType.FunctionPtr)] ImportCallBack pfImportCallback, [In] UInt32 pvCallbackContext, [In] IntPtr pvContext);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Int32 ReadEncryptedFileRaw([MarshalAs(UnmanagedType.FunctionPtr)] ExportCallBack pfExportCallback, [In] UInt32 pvCallbackContext, [In] IntPtr pvContext);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Int32 OpenEncryptedFileRaw([MarshalAs(UnmanagedType.LPTStr)] String lpFileName, uint ulFlags, [Out] out IntPtr pvContext);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern void CloseEncryptedFileRaw(IntPtr pvContext);

        public delegate void ProgressRoutineDelegate(string fileName, ulong totalBytesTransferred);
        public event ProgressRoutineDelegate ProgressRoutine;

        delegate Int32 ExportCallBack(IntPtr pbdata, uint pvCallbackContext, Int32 ulLength);
        delegate Int32 ImportCallBack(IntPtr pbdata, uint pvCallbackContext, ref int ulLength);

        private Stream stream;
        ulong mBytesWritten;
        string mSource;
        byte[] buffdata = new byte[65536];

        // Writes the raw encrypted stream of source to destination; fileSize gets its length
        public bool BackupEFS(string source, Stream destination, ref ulong fileSize)
        {
            this.mSource = source;
            this.stream = destination;
            this.mBytesWritten = 0;

            IntPtr handle;
            if (OpenEncryptedFileRaw(source, 0, out handle) != 0)
            {
                mLog.LogError("BackupEFS: OpenEncryptedFileRaw -> GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + source);
                return false;
            }

            bool ret = (ReadEncryptedFileRaw(new ExportCallBack(ReadCallBack), 0, handle) == ERROR_SUCCESS);
            CloseEncryptedFileRaw(handle);

            destination.Flush();
            fileSize = mBytesWritten;
            return ret;
        }

        private int ReadCallBack(IntPtr pbdata, uint pvCallbackContext, int ulLength)
        {
            if (ulLength > buffdata.Length)
            {
                buffdata = new byte[ulLength];
            }
            Marshal.Copy(pbdata, buffdata, 0, ulLength);
            stream.Write(buffdata, 0, ulLength);
            mBytesWritten += (uint)ulLength;
            return ERROR_SUCCESS;
        }

        // Creates destination as an encrypted file from a raw stream written by BackupEFS
        public bool Restore(Stream source, string destination)
        {
            this.stream = source;
            this.mBytesWritten = 0;

            IntPtr handle;
            if (OpenEncryptedFileRaw(destination, CREATE_FOR_IMPORT, out handle) != 0)
            {
                mLog.LogError("Restore: OpenEncryptedFileRaw -> GetLastWin32Error=" + Marshal.GetLastWin32Error() + " file=" + destination);
                return false;
            }

            bool ret = (WriteEncryptedFileRaw(new ImportCallBack(WriteCallBack), 0, handle) == ERROR_SUCCESS);
            CloseEncryptedFileRaw(handle);
            return ret;
        }

        private Int32 WriteCallBack(IntPtr pbdata, uint pvCallbackContext, ref int ulLength)
        {
            int maxRead = Math.Min(buffdata.Length, ulLength);
            Int32 RetVal = stream.Read(buffdata, 0, maxRead);
            Marshal.Copy(buffdata, 0, pbdata, RetVal);

            ulLength = RetVal;
            mBytesWritten += (uint)RetVal;
            ProgressRoutine?.Invoke(mSource, (ulong)ulLength);
            return ERROR_SUCCESS;
        }
    }
}
