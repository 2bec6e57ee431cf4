/*
 * Restores the items listed in the restore job XML and reports progress over a restore pipe. Local
 * backup files and folder trees are copied to a destination, while cloud items are handed to
 * CloudBackupObject for download or deletion. RestoreBackupData drives the run: it resets the
 * counters, walks the job entries and dispatches to RestoreFolder, which recurses through
 * subfolders and calls RestoreFile for each file. RestoreFile copies through RestoreData under a
 * mutex, and CreateMissingFolders builds absent destination parents with the source folders'
 * attributes. The file, folder and byte counters are shared by these methods, and CopyCallback,
 * registered on RestoreData's progress event, sends them through the pipe on every second call.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using BackupUtilities.SQLLite;
using System.Xml;
using System.IO;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32;
using BackupUtilities;

namespace CloudBackupEngine
{
    public class RestoreObject
    {
        /// <summary>
        /// Win32 error codes compared against RestoreData.RestoreFile results: access denied
        /// triggers a delete-and-retry in RestoreFile, while disk full and operation aborted are
        /// only logged in RestoreFolder before the error is returned.
        /// </summary>
        private const int ErrorAccessDenied = 5;
        private const int ErrorDiskFull = 112;
        private const int ErrorOperationAborted = 1223;

        /// <summary>
        /// Running totals, reset at the start of RestoreBackupData and sent by CopyCallback;
        /// RestoreFile counts files, RestoreBackupData and RestoreFolder add bytes, and
        /// RestoreBackupData, RestoreFolder and CreateMissingFolders all add to the folder count.
        /// </summary>
        public uint mFilesRestored = 0;
        public ulong mBytesRestored = 0;
        public uint mFoldersRestored = 0;
        public int mRestorePaused = 1;
        public PipeServer mRestorePipe = new PipeServer(PipeAccess.Restore);
        private Logging mLog = new Logging(Logging.LogFile.Restore);
        /// <summary>
        /// Reused progress message whose id is set once to restorerunning in the constructor;
        /// CopyCallback overwrites its other fields before each send.
        /// </summary>
        private PipeServer.ProgressStruct mFileProgress;

        /// <summary>
        /// Serialises RestoreFile: each copy, retry and success count happens between WaitOne and
        /// ReleaseMutex.
        /// </summary>
        private Mutex mLock = new Mutex();
        private long mProgressUpdateCounter = 0;

        RestoreData mDataRestore = new RestoreData();
        /// <summary>
        /// CopyCallback sends only when mProgressUpdateCounter reaches this value, so with 2 every
        /// second callback is reported.
        /// </summary>
        int mRestoreFrequency = 2;

        private static RestoreObject Inst;
        public RestoreObject()
        {
            // Subscribes to RestoreData's static progress event, so copy progress lands in
            // CopyCallback; each new instance adds another subscription.
            RestoreData.ProgressRoutine += new RestoreData.ProgressRoutineDelegate(CopyCallback);
            mFileProgress.id = PipeServer.MessageFlag.restorerunning;
        }

        /// <summary>
        /// Creates the shared instance on first access and returns that same object afterwards.
        /// </summary>
        public static RestoreObject Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new RestoreObject();
                }
                return Inst;
            }
        }


        /// <summary>
        /// Runs the restore job; any nonzero result from a restore or download ends the item loop,
        /// and exceptions are logged rather than thrown.
        /// </summary>
        public void RestoreBackupData()
        {
            bool deleteItem = false;
            mFilesRestored = 0;
            mBytesRestored = 0;
            mFoldersRestored = 0;

            try
            {
                string sourcePath = string.Empty;
                string destFolder = string.Empty;
                string cloudid = string.Empty;

                CloudBackupObject.Instance.AuthorizeAccount();

                using (SingleGlobalInstance SI = new SingleGlobalInstance("BackupJobs", 3000))
                {
                    XmlTextReader reader = null;
                    try
                    {
                        XmlNode nodes = null;
                        reader = new XmlTextReader(Logging.GetRestoreJobPath());
                        reader.WhitespaceHandling = WhitespaceHandling.None;
                        // A null XmlResolver stops the reader from resolving external resources
                        // the document refers to.
                        reader.XmlResolver = null;
                        reader.MoveToContent();
                        XmlDocument doc = new XmlDocument();
                        doc.Load(reader);
                        // Only the first item element under the root is read; its children are
                        // taken as a source path followed by a destination folder, optionally
                        // followed by cloudid and delete nodes.
                        nodes = doc.DocumentElement["item"];
                        // x steps by 2 and both x and x+1 must exist, so with 5 children only x=0
                        // and x=2 run and the last child is not read as a pair.
                        for (int x = 0; x + 1 < nodes.ChildNodes.Count; x += 2)
                        {
                            bool cloudBackup = false;
                            sourcePath = nodes.ChildNodes[x].InnerText;
                            mLog.LogText("ItemRestore: source=" + sourcePath);
                            destFolder = nodes.ChildNodes[x + 1].InnerText;
                            mLog.LogText("ItemRestore: destin=" + destFolder);

                            // A cloudid node marks the item as cloud-backed; the value "0" leaves
                            // cloudid unchanged (empty on the first item), and the break at the
                            // end of the iteration makes a cloud item the last one processed.
                            if (nodes.ChildNodes.Count > (x + 2) && nodes.ChildNodes[x + 2].Name.Equals("cloudid"))
                            {
                                cloudBackup = true;
                                if (nodes.ChildNodes[x + 2].InnerText != "0")
                                {
                                    cloudid = nodes.ChildNodes[x + 2].InnerText;
                                    mLog.LogText("ItemRestore: cloudid=" + cloudid);
                                }
                            }

                            // A delete node turns the item into a deletion: the cloud file or
                            // folder is removed and the loop ends without restoring anything.
                            if (nodes.ChildNodes.Count > (x + 3) && nodes.ChildNodes[x + 3].Name.Equals("delete"))
                                deleteItem = true;

                            bool sfileFlag;
                            // Paths ending in .db3 that contain ":\" go through CloudBackupObject,
                            // where a single leading backslash means folder: "\ab\C:\f\x.db3" is a
                            // folder and "ab\C:\f\x.db3" a file. Other paths are folders only when
                            // they end in a backslash, such as "D:\docs\".
                            bool dbFileFlag = sourcePath.EndsWith(".db3") && sourcePath.Contains(":\\");
                            if (dbFileFlag)
                                sfileFlag = (sourcePath[0] != '\\') || (sourcePath[1] == '\\');
                            else
                                sfileFlag = !(sourcePath.EndsWith("\\"));

                            if (deleteItem)
                            {
                                if (sfileFlag)
                                    CloudBackupObject.Instance.DeleteCloudFile(sourcePath, cloudid);
                                else
                                    CloudBackupObject.Instance.DeleteCloudFolder(sourcePath);
                                break;
                            }

                            if (sfileFlag)
                            {
                                try
                                {
                                    ulong totalFilesize = 0;

                                    if (dbFileFlag)
                                    {
                                        // The text before the first backslash is what
                                        // DownloadCloudFile receives: for "ab\C:\f\x.db3" that is
                                        // "ab".
                                        string cloud = sourcePath.Substring(0, sourcePath.IndexOf("\\"));
                                        if (CloudBackupObject.Instance.DownloadCloudFile(cloud, destFolder) != 0)
                                            break;
                                    }
                                    else
                                    {
                                        // checkFolder is true so missing destination parents are
                                        // created; the reported size is added to the byte total
                                        // only when the copy returns 0.
                                        if (RestoreFile(sourcePath, destFolder.Substring(0, destFolder.Length), true, ref totalFilesize) != 0)
                                            break;

                                        mBytesRestored += totalFilesize;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    mLog.LogError("RestoreBackupData: Individual file backup exception=" + ex.Message);
                                }
                            }
                            else
                            {
                                if (dbFileFlag)
                                {
                                    mFoldersRestored++;
                                    // Drops the leading backslash and splits around ":\": for
                                    // "\ab\C:\f\x.db3", cloud is "ab\C:\f\x.db3", IndexOf gives 4,
                                    // driveLetter is "ab" and localFolder is "C:\f\x.db3".
                                    string cloud = sourcePath.Substring(1, sourcePath.Length - 1);
                                    string driveLetter = cloud.Substring(0, cloud.IndexOf(":\\") - 2);
                                    string localFolder = cloud.Substring(cloud.IndexOf(":\\") - 1);

                                    if (CloudBackupObject.Instance.DownloadCloudFolder(driveLetter, destFolder, localFolder) != 0)
                                        break;
                                }
                                else
                                {
                                    // A folder restore stops the whole job at its first failing
                                    // file or subfolder.
                                    if ((RestoreFolder(sourcePath, destFolder, true)) != 0)
                                        break;
                                }
                            }

                            if (cloudBackup)
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("RestoreBackupData: Exception Error=" + ex.Message);
                    }
                    finally { reader.Close(); }
                }
                // Setting the counter one below mRestoreFrequency makes the next CopyCallback send
                // at once: with frequency 2 it goes from 1 to 2, so the final totals are always
                // reported.
                mProgressUpdateCounter = mRestoreFrequency - 1;
                CopyCallback(destFolder, 0, 0);
            }
            catch (Exception ex)
            {
                mLog.LogError("RestoreBackupData: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Recreates sourcePath, which must end in a backslash, under destFolder and copies its
        /// files and subfolders into it, returning 0 or the first error code met.
        /// </summary>
        public int RestoreFolder(string sourcePath, string destFolder, bool firstPass)
        {
            int ret = 0;

            if (firstPass)
                mFoldersRestored++;

            // Strips the trailing backslash, on the first pass also everything up to 25 characters
            // past the last "@~", then keeps the last segment: "D:\src\docs\" restored to
            // "E:\out\" becomes "E:\out\docs\".
            string folderName = sourcePath.Substring(0, sourcePath.Length - 1);
            if (firstPass && folderName.Contains("@~"))
            {
                folderName = folderName.Substring(folderName.LastIndexOf("@~") + 25);
            }

            folderName = folderName.Substring(folderName.LastIndexOf('\\') + 1);
            folderName = destFolder + folderName;
            if (folderName[folderName.Length - 1] != '\\')
                folderName += "\\";
            
            // Creates "E:\out\docs" and any missing parents before files are copied; destFolder
            // then points inside it for the files and the recursive calls.
            CreateMissingFolders(sourcePath, folderName);
            destFolder = folderName;

            Alphaleonis.Win32.Filesystem.DirectoryInfo folderInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(sourcePath);

            int fileCount = 0;
            // Only the folder's own files are copied here, reparse points are skipped, and
            // checkFolder is true only for the first file, so the parent check runs once per
            // folder.
            foreach(Alphaleonis.Win32.Filesystem.FileInfo file in folderInfo.EnumerateFiles("*.*", System.IO.SearchOption.TopDirectoryOnly))
            {
                if ((file.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
                {
                    fileCount++;

                    // Build local file name 
                    string completePathName = sourcePath + Alphaleonis.Win32.Filesystem.Path.GetFileName(file.FullName);
                    ulong fileSizeRestored = 0;
                    int errorCode = RestoreFile(completePathName, destFolder, fileCount == 1, ref fileSizeRestored);
                    // The first failing file ends this folder and its caller's loop; cancel and
                    // disk-full codes are logged before being returned.
                    if (errorCode != 0)
                    {
                        if (errorCode == ErrorOperationAborted)
                            mLog.LogError("RestoreFolder: User Cancelled");

                        if (errorCode == ErrorDiskFull)
                            mLog.LogError("RestoreFolder: Drive Full Error");

                        return errorCode;
                    }
                    
                    mBytesRestored += fileSizeRestored;
                }
            }

            // Subfolders recurse with firstPass false, so "@~" stripping is skipped and the folder
            // is counted here rather than inside the call; a nonzero result stops the remaining
            // subfolders and is returned.
            foreach(Alphaleonis.Win32.Filesystem.DirectoryInfo dir in folderInfo.EnumerateDirectories())
            {
                if ((dir.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
                {
                    mFoldersRestored++;
                    ret = RestoreFolder(dir.FullName + "\\", destFolder, false);
                    if (ret != 0)
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Copies sourcePath into destFolder under its own file name, reporting the copied size
        /// through fileSize and returning 0 on success or an error code.
        /// </summary>
        public int RestoreFile(string sourcePath, string destFolder, bool checkFolder, ref ulong fileSize)
        {
            int errorCode = 0;
            // "D:\src\a.txt" with destFolder "E:\out\" gives "E:\out\a.txt"; destFolder must end
            // in a backslash.
            string dest = destFolder + sourcePath.Substring(sourcePath.LastIndexOf('\\') + 1);

            try
            {
                mLock.WaitOne();

                // does parent folder exist on destination ?  If not, create it
                if (checkFolder && !Alphaleonis.Win32.Filesystem.Directory.Exists(Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(dest)))
                    CreateMissingFolders(sourcePath, dest);

                errorCode = mDataRestore.RestoreFile(sourcePath, dest, ref fileSize, false);

                // Can still Delete file, allow user to retry and try the logic again
                if(errorCode == ErrorAccessDenied)
                {
                    // If file exists, remove read-only attibute and delete it
                    if(Alphaleonis.Win32.Filesystem.File.Exists(dest))
                    {
                        // Clear all attributes
                        Alphaleonis.Win32.Filesystem.File.SetAttributes(dest, System.IO.FileAttributes.Normal);

                        Alphaleonis.Win32.Filesystem.File.Delete(dest);
                        // Only one retry is made, and its result replaces the access-denied code
                        // the caller would otherwise see.
                        errorCode = mDataRestore.RestoreFile(sourcePath, dest, ref fileSize, false);
                        if (errorCode == 0)
                            mLog.LogText("RestoreFile: Retry Success -> " + sourcePath);
                        else
                            mLog.LogText("RestoreFile: Retry Failed -> " + sourcePath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Keeps an error code already returned; otherwise uses the last Win32 error, or
                // the exception's HRESULT when no Win32 error is set.
                if (errorCode == 0)
                    errorCode = Marshal.GetLastWin32Error();
                if (errorCode == 0)
                    errorCode = Marshal.GetHRForException(ex);
            }
            finally
            {
                // Success is counted while the mutex is still held, and the mutex is released even
                // when the copy threw.
                if (errorCode == 0)
                    mFilesRestored++;
                mLock.ReleaseMutex();
            }

            return errorCode;
        }
        /// <summary>
        /// Walks both paths up one segment at a time, recursing until an existing destination
        /// folder is found, then creates each missing folder on the way back down with the matching
        /// source folder's attributes.
        /// </summary>
        public void CreateMissingFolders(string sourceFolder, string destFolder)
        {
            try
            {
                // For "D:\src\docs\" and "E:\out\docs\" the first step yields "D:\src\docs" and
                // "E:\out\docs"; the next recursion checks "E:\out\". A destination with no
                // backslash left ends the walk.
                int i = sourceFolder.LastIndexOf("\\");
                if (i != -1)
                {
                    sourceFolder = sourceFolder.Substring(0, i);
                }
                int j = destFolder.LastIndexOf("\\");
                if (j != -1)
                {
                    destFolder = destFolder.Substring(0, j);
                }
                else
                    return;
                if (!Alphaleonis.Win32.Filesystem.Directory.Exists(destFolder + "\\"))
                {
                    CreateMissingFolders(sourceFolder, destFolder);
                    try
                    {
                        Alphaleonis.Win32.Filesystem.DirectoryInfo sourceDirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(sourceFolder);

                        // Preserve the source folder attributes
                        ((Alphaleonis.Win32.Filesystem.FileSystemInfo)Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(destFolder)).Attributes = sourceDirInfo.Attributes;
                        // Encryption takes precedence; compression is applied only when the source
                        // folder is not encrypted.
                        if ((sourceDirInfo.Attributes & System.IO.FileAttributes.Encrypted) == System.IO.FileAttributes.Encrypted)
                        {
                            Alphaleonis.Win32.Filesystem.Directory.Encrypt(destFolder);
                        }
                        else if ((sourceDirInfo.Attributes & System.IO.FileAttributes.Compressed) == System.IO.FileAttributes.Compressed)
                        {
                            Alphaleonis.Win32.Filesystem.Directory.Compress(destFolder);
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("CreateMissingFolders CreateDirectory exception error= " + ex.Message + " for folder: " + sourceFolder);
                    }
                    // Each folder found missing adds one to the folder total.
                    mFoldersRestored++;
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("CreateMissingFolders: Exception error= " + ex.Message + " for folder: " + sourceFolder);
            }
        }

        public void CopyCallback(string fileName, ulong totalFileSize, ulong totalBytesTransferred)
        {
            try
            {
                mProgressUpdateCounter++;
                if (mProgressUpdateCounter == mRestoreFrequency)
                {
                    // An empty fileName keeps the previously sent name; value is always sent as 0,
                    // and the byte and file fields carry the restore totals.
                    mFileProgress.value = 0;

                    if (fileName != string.Empty)
                        mFileProgress.filename = fileName;

                    mFileProgress.bytesBackedup = mBytesRestored;
                    mFileProgress.filesBackedup = mFilesRestored;

                    mRestorePipe.SendMessage(mFileProgress);
                    mProgressUpdateCounter = 0;
                }
            }
            catch(Exception ex)
            {
                // Send failures are logged so a progress problem never interrupts a copy.
                mLog.LogError("CopyCallback: exception=" + ex.Message);
            }
        }
    }
}
