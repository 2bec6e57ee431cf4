/*
 * Copies EFS-encrypted files in their raw encrypted form to and from a Stream through the advapi32
 * raw EFS functions. BackupEFS opens a file for export, and ReadEncryptedFileRaw pushes its data
 * in chunks to ReadCallBack, which writes them to the stream. Restore opens the destination for
 * import, and WriteEncryptedFileRaw pulls data in chunks through WriteCallBack, which reads from
 * the stream. Both paths share the stream, buffer and byte counter held on the instance, so one
 * instance should run one operation at a time.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;


namespace BackupUtilities
{
    public class RestoreEncryptedRAW
    {
        const uint CREATE_FOR_IMPORT = 1u;
        const uint CREATE_FOR_DIR = 2u;
        const uint OVERWRITE_HIDDEN = 4u;
        const Int32 ERROR_SUCCESS = 0;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Int32 WriteEncryptedFileRaw(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            ImportCallBack pfImportCallback,
            [In] UInt32 pvCallbackContext,
            [In] IntPtr pvContext);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern Int32 ReadEncryptedFileRaw(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            ExportCallBack pfExportCallback,
            [In] UInt32 pvCallbackContext,
            [In] IntPtr pvContext);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Int32 OpenEncryptedFileRaw(
            [MarshalAs(UnmanagedType.LPTStr)] String lpFileName,
            uint ulFlags,
            [Out] out IntPtr pvContext);


        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern void CloseEncryptedFileRaw(IntPtr pvContext);


        public delegate void ProgressRoutineDelegate(string fileName, ulong totalBytesTransferred);
        public event ProgressRoutineDelegate ProgressRoutine;
        private static Logging mLog = new Logging(Logging.LogFile.Backup);

        private Stream stream;
        ulong mBytesWritten;
        string mSource;  // For progress routine

        public bool BackupEFS(string source, Stream destination, ref ulong fileSize)
        {

            this.mSource = source;
            this.stream = destination;
            this.mBytesWritten = 0;

            // Open the existing encrypted file
            IntPtr handle;
            // A flags value of 0 opens the file for export (reading). A nonzero result is a Win32
            // error code.
            if (OpenEncryptedFileRaw(source, 0, out handle) != 0)
            {
                mLog.LogError("BackupEFS: OpenEncryptedFileRaw -> GetLastWin32Error=" +
                    Marshal.GetLastWin32Error() + " file=" + source);
                return false;
            }

            // Read the encrypted file and write it
            bool ret = (ReadEncryptedFileRaw(new ExportCallBack(ReadCallBack), 0, handle) == ERROR_SUCCESS);

            // Close the file handle
            CloseEncryptedFileRaw(handle);

            destination.Flush();
            // fileSize is set even when the export failed, and then holds the bytes copied before
            // the failure.
            fileSize = mBytesWritten;

            // Done
            return ret;
        }

        byte[] buffdata = new byte[65536];

        /// <summary>
        /// The API calls this once per chunk. Returning ERROR_SUCCESS lets the export continue.
        /// </summary>
        private int ReadCallBack(IntPtr pbdata, uint pvCallbackContext, int ulLength)
        {
            // The buffer grows to fit any chunk over 64 KiB and never shrinks. Restore reuses it
            // afterwards.
            if (ulLength > buffdata.Length)
            {
                buffdata = new byte[ulLength];
            }

            Marshal.Copy(pbdata, buffdata, 0, ulLength);
            stream.Write(buffdata, 0, ulLength);

            mBytesWritten += (uint)ulLength;

            return ERROR_SUCCESS;
        }

        public bool Restore(Stream source, string destination)
        {

            this.stream = source;
            this.mBytesWritten = 0;

            // Open the destination file for import
            IntPtr handle;
            if (OpenEncryptedFileRaw(destination, CREATE_FOR_IMPORT, out handle) != 0)
            {
                return false;
            };

            // Write the encrypted file
            bool ret = (WriteEncryptedFileRaw(new ImportCallBack(WriteCallBack), 0, handle) == ERROR_SUCCESS);

            // Close the file handle
            CloseEncryptedFileRaw(handle);

            return ret;
        }

        delegate Int32 ExportCallBack(IntPtr pbdata, uint pvCallbackContext, Int32 ulLength);
        delegate Int32 ImportCallBack(IntPtr pbdata, uint pvCallbackContext, ref int ulLength);

        public Int32 WriteCallBack(IntPtr pbdata, uint pvCallbackContext, ref int ulLength)
        {
            // Reads no more than the native buffer can take (ulLength), capped by the managed
            // buffer size.
            int maxRead = Math.Min(buffdata.Length, ulLength);
            Int32 RetVal = stream.Read(buffdata, 0, maxRead);
            Marshal.Copy(buffdata, 0, pbdata, RetVal);

            // Reporting the count actually read tells the API how much data was supplied. At the
            // end of the stream Read returns 0, which marks the end of the import data.
            ulLength = RetVal;
            mBytesWritten += (uint)RetVal;

            // Reports the size of this chunk only, not a running total.
            ProgressRoutine?.Invoke(mSource, (ulong)ulLength);

            return ERROR_SUCCESS;
        }
    }

}
