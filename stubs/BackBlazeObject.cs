// Stands in for the cloud store behind CloudBackupEngine.BackBlazeObject (a bucket service with
// upload, download and delete by file id), which can't be had here. This small working
// replacement keeps the uploaded files in a local folder, each under its id. It derives from
// CloudBackupEngine.CloudBackupBase, so it is compiled into 006 (CloudBackupEngine.csproj links
// it) and not into Stubs.
using System;
using System.IO;
using System.Runtime.InteropServices;
using BackupUtilities;

namespace CloudBackupEngine
{
    public class BackBlazeObject : CloudBackupBase
    {
        /// <summary>
        /// The folder that holds the store's files.
        /// </summary>
        public static string mStorePath = Path.Combine(Logging.GetCommonAppPath, "CloudStore");
        private Logging mLog;

        public BackBlazeObject(Logging log)
        {
            mLog = log;
        }

        public override bool AuthorizeAccount()
        {
            try
            {
                Directory.CreateDirectory(mStorePath);
                return true;
            }
            catch (Exception ex)
            {
                mLog.LogError("BackBlazeObject.AuthorizeAccount: Exception error=" + ex.Message);
                return false;
            }
        }

        public override string UploadFile(string filePath, ulong fileSize)
        {
            return UploadFile(filePath);
        }

        /// <summary>
        /// Returns the new file's id, or an empty string when the upload failed.
        /// </summary>
        public override string UploadFile(string filePath)
        {
            try
            {
                string id = Guid.NewGuid().ToString("N");
                File.Copy(filePath, Path.Combine(mStorePath, id));
                return id;
            }
            catch (Exception ex)
            {
                mLog.LogError("BackBlazeObject.UploadFile: Exception error=" + ex.Message + " file=" + filePath);
                return string.Empty;
            }
        }

        public override string UploadLargeFile(string filePath, ulong fileSize)
        {
            return UploadFile(filePath);
        }

        public override string UploadLargeFile(string filePath)
        {
            return UploadFile(filePath);
        }

        /// <summary>
        /// Writes file fileId to target, making its folder; returns 0 or an error code.
        /// </summary>
        public override int DownloadFile(string fileId, string target)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(mStorePath, fileId), target, true);
                return 0;
            }
            catch (Exception ex)
            {
                mLog.LogError("BackBlazeObject.DownloadFile: Exception error=" + ex.Message + " id=" + fileId);
                return Marshal.GetHRForException(ex);
            }
        }

        public override int DeleteFile(string fileName, string cloudid)
        {
            try
            {
                File.Delete(Path.Combine(mStorePath, cloudid));
                return 0;
            }
            catch (Exception ex)
            {
                mLog.LogError("BackBlazeObject.DeleteFile: Exception error=" + ex.Message + " file=" + fileName);
                return Marshal.GetHRForException(ex);
            }
        }
    }
}
