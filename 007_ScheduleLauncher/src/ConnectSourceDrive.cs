/*
 * Polls on a timer thread for the awaited drive and raises HideCallerWindow once it appears. With
 * a signature it waits for that device to report connected; without one it waits for the
 * connected-device count to differ from the count taken on the first poll.
 */
using BackupUtilities;
using System;
using System.Windows;
using Shared;

namespace ScheduleLauncher
    {
    class ConnectSourceDrive
        {
        public delegate void HideCallerDelegate(); 

        private string  mTargetSig = String.Empty;
        private Logging mLog;

        static public event HideCallerDelegate HideCallerWindow;

        public ConnectSourceDrive( string targetSig, Logging log )
            {
            mTargetSig = targetSig;
            mLog       = log;
            }

        public void PollForDeviceConnection( object stateInfo )
            {
            try
                {
                DeviceList DevList = new DeviceList( true, false, mLog );

                if( ConnectDevice.mInitialDevCount == -1 )
                    {
                    ConnectDevice.mInitialDevCount = (int)DevList.ConnectedCount;
                    }

                // && binds before ||. Example: the first poll counts 2 drives; with no signature,
                // a later poll seeing 3 or 1 fires.
                if( mTargetSig == string.Empty && ConnectDevice.mInitialDevCount != DevList.ConnectedCount ||
                    mTargetSig != string.Empty && DevList[mTargetSig].IsDeviceConnected )
                    {
                    // Stops further ticks before raising the event; if no handler is attached the
                    // call throws, and the catch logs it.
                    ConnectDevice.mConnectTimer.Dispose();                                        

                    // Device was connected
                    HideCallerWindow();
                    }
                }
            catch( Exception ex )
                {
                mLog.LogError( "PollForDeviceConnection: mConnectOnly section exception error=" + ex.Message );
                }
            }
        }
    }
