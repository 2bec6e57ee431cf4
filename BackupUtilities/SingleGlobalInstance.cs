using System;
<<<<<<< HEAD
=======
using System.Security.AccessControl;
using System.Security.Principal;
>>>>>>> issue4
using System.Threading;

namespace BackupUtilities
{
    /// <summary>
<<<<<<< HEAD
    /// A lock across the suite's programs on one name (a global named mutex), held until Dispose.
    /// When the wait times out the work goes on without the lock, and that is logged.
=======
    /// Holds a machine wide named mutex while it lives, so programs don't read and write a shared
    /// file at the same time: using (new SingleGlobalInstance("BackupJobs", 3000)) { ... }
>>>>>>> issue4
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
<<<<<<< HEAD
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
=======
                // Every user may take the lock: the service and the windows run as different users.
                var security = new MutexSecurity();
                security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
                mMutex.SetAccessControl(security);
            }
            catch (Exception)
            {
                // Access control is a Windows facility; without it the lock still works.
            }
            try
            {
                mHasHandle = mMutex.WaitOne(timeOut < 0 ? Timeout.Infinite : timeOut, false);
                if (!mHasHandle)
                {
                    throw new TimeoutException("Timeout waiting for exclusive access on " + name);
                }
            }
            catch (AbandonedMutexException)
            {
                // The last holder ended without releasing it: the lock is ours now.
                mHasHandle = true;
            }
>>>>>>> issue4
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
