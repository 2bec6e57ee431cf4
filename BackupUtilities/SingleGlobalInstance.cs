using System;
using System.Threading;

namespace BackupUtilities
{
    /// <summary>
    /// A lock across the suite's programs on one name (a global named mutex), held until Dispose.
    /// When the wait times out the work goes on without the lock, and that is logged.
    /// </summary>
    public class SingleGlobalInstance : IDisposable
    {
        private Mutex mMutex;
        private bool mHasHandle = false;

        public SingleGlobalInstance(string name, int timeOut)
        {
            mMutex = new Mutex(false, "Global\\" + name);
            try
            {
                mHasHandle = mMutex.WaitOne(timeOut < 0 ? Timeout.Infinite : timeOut, false);
            }
            catch (AbandonedMutexException)
            {
                // The last holder ended without releasing it; the lock is ours now
                mHasHandle = true;
            }
            if (!mHasHandle)
            {
                new Logging(Logging.LogFile.Server).LogError("SingleGlobalInstance: Timeout waiting for " + name);
            }
        }

        public void Dispose()
        {
            if (mMutex != null)
            {
                if (mHasHandle)
                {
                    mMutex.ReleaseMutex();
                }
                mMutex.Close();
                mMutex = null;
            }
        }
    }
}
