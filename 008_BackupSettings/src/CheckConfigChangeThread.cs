/*
 * Checks a flag on the shared CtrlFormatter instance and, once it is set, re-enables that
 * formatter's default-partition panel, ignoring any exception.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Threading;

namespace BackupSettings
{
    class CheckConfigChangeThread
    {
        CtrlFormatter mCf = CtrlFormatter.mInstance;

        public void IsDefaultPartitionsChanged(Object stateInfo)
        {
            try
            {
                if (mCf.mIsDefaultConfigChanged)
                {
                    // The control is changed through the formatter's dispatcher at
                    // ApplicationIdle, so the change runs on that object's thread.
                    mCf.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new SendOrPostCallback(delegate { mCf.stackDefaultParts.IsEnabled = true; }), null);
                }
            }
            catch (Exception)
            { }
        }
    }
}
