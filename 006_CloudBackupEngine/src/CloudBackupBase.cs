/*
 * Defines the cloud storage operations a provider class can override: uploading files (a plain and
 * a large-file variant, each with or without a size), downloading, deleting files and folders,
 * creating, deleting and listing buckets, and authorizing an account. Every method is virtual with
 * a fixed default result, so a derived class overrides only what its provider supports.
 */
using System.Linq;
using BackupUtilities.SQLLite;
using Alphaleonis.Win32.Filesystem;

namespace CloudBackupEngine
{
    /// <summary>
    /// CloudBackup Abstraction that all provider CloudBackup classes are derived from 
    /// </summary>
    public abstract class CloudBackupBase
    {
        /// <summary>
        /// Without an override, every string-returning method here yields an empty string, every
        /// int-returning one yields 0 and every bool-returning one yields false.
        /// </summary>
        public virtual string UploadFile(string filePath, ulong fileSize)
        {
            return string.Empty;
        }

        public virtual string UploadFile(string filePath)
        {
            return string.Empty;
        }

        public virtual string UploadLargeFile(string filePath, ulong fileSize)
        {
            return string.Empty;
        }

        public virtual string UploadLargeFile(string filePath)
        {
            return string.Empty;
        }

        public virtual int DownloadFile(string fileId, string target)
        {
            return 0;
        }

        public virtual int DeleteFile(string fileName, string cloudid)
        {
            return 0;
        }

        public virtual int DeleteFolder(string folderName, string cloudid)
        {
            return 0;
        }

        public virtual string CreateBucket(string bucketName)
        {
            return string.Empty;
        }

        public virtual bool DeleteBucket(string id)
        {
            return false;
        }

        public virtual bool ListBuckets()
        {
            return false;
        }

        public virtual bool AuthorizeAccount()
        {
            return false;
        }

    }

}
