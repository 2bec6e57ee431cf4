using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace BackupUtilities
{
    /// <summary>
    /// Holds a machine wide named mutex while it lives, so programs don't read and write a shared
    /// file at the same time: using (new SingleGlobalInstance("BackupJobs", 3000)) { ... }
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
