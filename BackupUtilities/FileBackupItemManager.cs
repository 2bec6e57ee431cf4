using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace BackupUtilities
{
    /// <summary>
    /// The backup write queue: readers enqueue files and pieces, one writer task hands them to
    /// mBackupQueueFileCallback in the order they came, so the pieces of a file stay together.
    /// </summary>
    public class FileBackupItemManager
    {
        private const int ERROR_DISK_FULL = 112;
        private const int ERROR_CANCELLED = 1223;

        public delegate int BackupQueueFileDelegate(FileQueueItem file);
        public BackupQueueFileDelegate mBackupQueueFileCallback = null;
        public FileBackupItemQueue mBackupItemQueue;

        private Logging mLog;

        public FileBackupItemManager(Logging log)
        {
            mLog = log;
            mBackupItemQueue = new FileBackupItemQueue(Math.Max(1, BackupConfig.Instance.ConfigBackupReadQueueLimit));
        }

        /// <summary>
        /// Starts the writer; the task ends when the queue is complete and empty. After a full
        /// disk or a cancel the writer keeps that error and drops what is still queued.
        /// </summary>
        public Task LaunchWriteThread(bool fullScan)
        {
            FileBackupItemQueue queue = mBackupItemQueue;
            mLog.LogText("LaunchWriteThread: Write queue started, full scan=" + fullScan.ToString());
            return Task.Factory.StartNew(() =>
            {
                foreach (FileQueueItem file in queue.mItems.GetConsumingEnumerable())
                {
                    if (queue.Error != 0)
                    {
                        continue;
                    }
                    try
                    {
                        int result = mBackupQueueFileCallback(file);
                        if (result == ERROR_DISK_FULL || result == ERROR_CANCELLED)
                        {
                            queue.Error = result;
                        }
                    }
                    catch (Exception ex)
                    {
                        mLog.LogError("LaunchWriteThread: Exception error=" + ex.Message + " file=" + file.FullDstName);
                    }
                }
                mLog.LogText("LaunchWriteThread: Write queue completed, error=" + queue.Error.ToString());
            }, TaskCreationOptions.LongRunning);
        }
    }

    /// <summary>
    /// Bounded queue of the writer: Enqueue waits while it is full and returns the writer's
    /// lasting error (0 while there is none).
    /// </summary>
    public class FileBackupItemQueue
    {
        internal BlockingCollection<FileQueueItem> mItems;
        private volatile int mError = 0;

        public FileBackupItemQueue(int limit)
        {
            mItems = new BlockingCollection<FileQueueItem>(limit);
        }

        public int Error
        {
            get { return mError; }
            set { mError = value; }
        }

        // Set when no more items come; the writer ends once the queue is empty
        public bool Complete
        {
            get { return mItems.IsAddingCompleted; }
            set
            {
                if (value)
                {
                    mItems.CompleteAdding();
                }
            }
        }

        public int Enqueue(FileQueueItem file)
        {
            if (mError == 0)
            {
                mItems.Add(file);
            }
            return mError;
        }
    }
}
