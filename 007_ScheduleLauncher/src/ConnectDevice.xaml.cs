/*
 * Holds a scheduled or manual backup job until its target drive is present and usable, then hands
 * off to the backup pages or to BackupSettings.exe. The job constructor connects to the service
 * pipe and resolves the job's target from BackupConfig and a DeviceList. It then takes one path:
 * poll for the drive, ask the service to lift the drive's disabled state, ask for BitLocker
 * status, or launch the backup window. Service replies arrive in MessageReceived, which may unlock
 * the drive before calling LaunchBackupWindow. Polling runs on a timer through ConnectSourceDrive,
 * whose HideCallerWindow event leads back to HideControl, and the pipe, timer, target device and
 * flags are static state shared with that class.
 */
using BackupUtilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Shared;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Timers;

namespace ScheduleLauncher
    {
    /// <summary>
    /// Interaction logic for ConnectDevice.xaml
    /// </summary>
    public partial class ConnectDevice : UserControl
        {
        /// <summary>
        /// Main window captured when the class is first used; the not-connected path shows it, and
        /// LaunchBackupWindow resizes it and adds pages to its grid.
        /// </summary>
        private static MainWindow  mMainWin       = Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Key used to look up the target in DeviceList; for VHD system backups it holds the job's
        /// VHD host instead of its target signature.
        /// </summary>
        private string       mTargetSig    = String.Empty;
        private Logging      mLog;
        private Guid         mJobGuid      = Guid.Empty;
        private LaunchSystemBackup mSystemBackupPage = null;
        private LaunchDataBackup   mDataPage         = null;

        /// <summary>
        /// One pipe shared by every instance; only the job constructor subscribes MessageReceived
        /// to it.
        /// </summary>
        public static PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.LaunchScheduler);

        /// <summary>
        /// Created by Initialize and disposed by ConnectSourceDrive once the awaited drive appears.
        /// </summary>
        public static System.Threading.Timer mConnectTimer     = null;
        /// <summary>
        /// -1 means not yet sampled; the first poll stores the connected count so later polls
        /// without a signature can spot a change in it.
        /// </summary>
        public static int   mInitialDevCount  = -1;
        /// <summary>
        /// When true, HideControl hides the window and schedules an exit instead of opening the
        /// backup window.
        /// </summary>
        public static bool  mExitOnConnection = false;

        public static int   mReturnCode       = 1;
        /// <summary>
        /// Set when the service was asked to lift the drive's disabled state; UnlockDrive then
        /// re-protects the drive before exiting, and MessageReceived widens its unlock check.
        /// </summary>
        public static bool  mDriveWasDisabled = false;

        public bool    mPromptForPassword = false;
        /// <summary>
        /// Set just before PasswordPrompt is launched, so later target, status and unlock replies
        /// from the service are dropped.
        /// </summary>
        public bool    mIgnoreMessage     = false;

        public static DeviceList.BackupDevice mTargetDevice = null;

        /// <summary>
        /// Last BitLocker status parsed from an EncryptGetDeviceStatusDone reply.
        /// </summary>
        public static BackupConfig.BitLockerStatus mDriveStatus = BackupConfig.BitLockerStatus.NotEncrypted;

        public delegate void ShowHideDelegate( bool show );

        /// <summary>
        /// Static event, so each job constructor adds another ShowWindow handler; Cancel raises it
        /// with false to hide the window.
        /// </summary>
        static public event ShowHideDelegate ShowWindowCallback;

        //-----------------------------------------------------------------------
        public ConnectDevice( Guid jobGuid, bool exitOnConnect, Logging log )
            {
            // Resolves the job's target and picks one path; if the pipe cannot be reached it only
            // logs and returns, leaving no polling and no UI.
            mJobGuid     = jobGuid;
            mExitOnConnection = exitOnConnect;
            mLog         = log;

            ShowWindowCallback += (Application.Current.MainWindow as MainWindow).ShowWindow;

            // Up to 20 failed attempts 500 ms apart, about 10 seconds in all; a successful connect
            // adds another 500 ms pause and ends the loop.
            int waitCount = 20;
            while( !mServicePipe.Connected && waitCount > 0 )
                {
                System.Threading.Thread.Sleep( 500 );
                mServicePipe.Connect();
                if( mServicePipe.Connected )
                    {
                    System.Threading.Thread.Sleep( 500 );
                    }
                else
                    {
                    waitCount--;
                    }
                }

            if( mServicePipe.Connected == false )
                {
                mLog.LogError( "ConnectDevice: Service connection failed" );
                return;
                }
            else
                {
                // Subscribed before any message is sent below, so the replies to those messages
                // reach MessageReceived.
                mServicePipe.MessageFromServer += MessageReceived;

                DeviceList deviceList = new DeviceList( false, log );
                bool isVhdBackup = false;

                try
                    {
                    // Any exception in this block, such as a job GUID missing from the config, is
                    // logged and ends the process with exit code 1.
                    isVhdBackup = BackupConfig.Instance[mJobGuid].Schedule.IsVhdSystemBackup;

                    mTargetSig = isVhdBackup ? BackupConfig.Instance[mJobGuid].VhdHost :
                                               BackupConfig.Instance[mJobGuid].targetSigniture;

                    mTargetDevice = deviceList[mTargetSig];
                    // Reconciles DeviceList's selected backup device with the job's target: if the
                    // list has no selection, the target is selected by its signature; if the
                    // signature found nothing, the list's selection becomes the target.
                    if( deviceList.mBackupDevice == null && mTargetDevice != null )
                        {
                        deviceList.mDstSignature = mTargetDevice.deviceSignature;
                        deviceList.SetSelectedDevice( "signature", deviceList.mDstSignature, "backup" );
                        }
                    else if( deviceList.mBackupDevice != null && mTargetDevice == null )
                        {
                        mTargetDevice = deviceList.mBackupDevice;
                        }
                    }
                catch( Exception ex )
                    {
                    mLog.LogError( "ConnectDevice: Exception error=" + ex.Message );
                    Environment.Exit( 1 );
                    }

                // True only when no device was resolved and the job's stored signature equals this
                // literal; such a job goes on to LaunchBackupWindow without a connected drive.
                bool isUnknown = ( mTargetDevice == null && BackupConfig.Instance[mJobGuid].targetSigniture == "0x87654321" );

                if( BackupConfig.Instance.BitLockerEnabled )
                    {
                    // A disabled target without auto-unlock is marked locked in the config, which
                    // later sends MessageReceived into UnlockDrive.
                    if( !BackupConfig.Instance.BitLockerAutoUnlock && mTargetDevice?.disableDevice == 1 )
                        {
                        BackupConfig.Instance.BitLockerLocked = true;
                        }

                    // Bugzilla 10861: If the drive is encrypted and we're going to be performing a backup
                    //                 while unattended on a schedule and we don't have the password
                    //                 on disk, then we want to exit.

                    if( MainWindow.mLaunchedByScheduler && BackupConfig.Instance.BitLockerLocked && 
                        ( deviceList.mBackupDevice == null || deviceList.mBackupDevice.bitlockerString == string.Empty ) )
                        {
                        ExitWithError( ErrorCodes.SetupEncryptPasswordMissing );
                        Environment.Exit( 0 );
                        }
                    }

                Thread.Sleep( 500 );
                mLog.LogText( "LaunchSystemBackup: BitLocker status=" + 
                              BackupConfig.Instance.ConfigBitLockerStatus.ToString() );

                // && binds tighter than ||, so this runs when there is no device, or when the
                // device is neither connected nor disabled; a disabled device that is not
                // connected skips it.
                if( ( mTargetDevice == null ||
                      !mTargetDevice.IsDeviceConnected &&
                      mTargetDevice.disableDevice == 0 ) )
                    {
                    // Falls through to the disabled, BitLocker and launch steps below.
                    if( isUnknown )
                        {
                        // continue to LaunchBackupWindow()
                        }
                    else if( MainWindow.mLaunchedByScheduler )
                        {
                        // Invalid target 
                        // Bugzilla #87: "Backup Source Drive Not Connected" 
                        BackupUtil.CreateErrorReport( ErrorCodes.SourceDriveNotConnected,
                                                      mJobGuid,
                                                      MainWindow.mIncrementalDataBackup ||
                                                      MainWindow.mIncrementalSysBackup,
                                                      sendReport: true, mLog );
                        Environment.Exit( 0 );
                        }
                    else if( mTargetDevice == null )
                        {
                        MessageBox.Show( "Unknown backup device.\r\n\r\n" +
                                         "Please check the status of this backup job.", SkinSettingsAccess.ProductName );
                        Environment.Exit( 0 );
                        }
                    else
                        {
                        // Manual run with the drive absent: shows this control and the main window
                        // and starts 5-second polling; the rest continues through HideControl.
                        mLog.LogText( "ConnectDevice: Device not connected" );
                        Initialize();
                        Visibility       = Visibility.Visible;
                        mMainWin.Visibility = Visibility.Visible;
                        mMainWin.Show();
                        return;
                        }
                    }

                // A disabled device gets CommandBackupTarget with /L 0 and its signature; the
                // CommandBackupTargetDone reply continues in MessageReceived, and ProtectDrive
                // sends the same command with /L 1.
                if( !isUnknown && mTargetDevice.disableDevice == 1 )
                    {
                    mLog.LogText( "ConnectDevice: Device disabled" );
                    mDriveWasDisabled      = true;

                    PipeServer.MessageStruct ms;
                    ms = new PipeServer.MessageStruct();
                    ms.id      = PipeServer.MessageFlag.CommandBackupTarget;
                    ms.message = "/L 0 /D " + mTargetDevice.deviceSignature;
                    if( mTargetDevice != null )
                        {
                        mLog.LogText( "ConnectDevice: mTargetDevice="      + mTargetDevice.deviceModel );
                        mLog.LogText( "ConnectDevice: deviceSignature="    + mTargetDevice.deviceSignature );
                        mLog.LogText( "ConnectDevice: accessString="       + mTargetDevice.accessString );
                        mLog.LogText( "ConnectDevice: alternateString="    + mTargetDevice.alternateString );
                        }
                    else
                        {
                        mLog.LogText( "ConnectDevice: SendMessage=TargetStatus" );
                        }
                    mServicePipe.SendMessage( ms );
                    mLog.LogText( "ConnectDevice: SendMessage=TargetStatus" );
                    }
                else if( BackupConfig.Instance.BitLockerEnabled )
                    {
                    // BitLocker is on and the drive is usable, so the service is asked for the
                    // device's status; the answer is handled in the EncryptGetDeviceStatusDone
                    // branch.
                    mLog.LogText( "ConnectDevice: Device locked" );
                    PipeServer.MessageStruct ms;
                    ms = new PipeServer.MessageStruct();
                    ms.id = PipeServer.MessageFlag.EncryptGetDeviceStatus;
                    mServicePipe.SendMessage( ms );
                    mLog.LogText( "ConnectDevice: SendMessage=EncryptGetDeviceStatus" );
                    }
                else
                    {
                    // Background priority queues the launch behind higher-priority dispatcher
                    // work, so the constructor returns before LaunchBackupWindow builds pages.
                    Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.Background,
                        new System.Threading.ThreadStart( delegate
                            {
                            mLog.LogText( "ConnectDevice: Device ok" );
                            LaunchBackupWindow( false );
                            } ) );
                    }
                }
            }


        //-----------------------------------------------------------------------
        public ConnectDevice( string targetSig, bool exitOnConnect, Logging log )
            {
            // Signature-only constructor: skips the pipe, config and BitLocker handling and starts
            // polling at once; mJobGuid stays Guid.Empty.
            mTargetSig = targetSig;
            mExitOnConnection = exitOnConnect;
            mLog = log;
            Initialize();
            }

        //-----------------------------------------------------------------------
        public void Initialize()
            {
            //
            // Close Windows Explorer autoplay message
            //
            CloseAutoPlay.StartClosePopupThread();

            //
            // Instantiate object
            //
            InitializeComponent();

            // 
            // Start polling for device connection
            ConnectSourceDrive c = new ConnectSourceDrive( mTargetSig, mLog );
            // Each call adds another HideControl handler to the static event and replaces
            // mConnectTimer; the first tick runs at once (due time 0), then every 5000 ms.
            ConnectSourceDrive.HideCallerWindow += HideControl;
            mConnectTimer = new System.Threading.Timer( c.PollForDeviceConnection, null, 0, 5000 );
            }

        //-----------------------------------------------------------------------
        public void LaunchBackupWindow( bool adjustWindowPosition )
            {
            // Scheduled runs pass the job to BackupSettings.exe and end this process; manual runs
            // swap this control for a data or system backup page.
            if( MainWindow.mLaunchedByScheduler )
                {
                string strParams = "";
                // The data flag is checked first: non-incremental data gives /FULL even if system
                // is also non-incremental, /FullSystem needs incremental data with non-incremental
                // system, and both incremental adds no switch.
                if( !MainWindow.mIncrementalDataBackup )
                    {
                    strParams = " /FULL";
                    }
                else if( !MainWindow.mIncrementalSysBackup )
                    {
                    strParams = " /FullSystem";
                    }

                // Example result: "/GUID <job guid> /TASKSCHEDULER /FULL".
                string strCmd = "/GUID " + mJobGuid.ToString() + " /TASKSCHEDULER" + strParams;

                mLog.LogText( "ConnectDevice: Launch BackupSettings -> " + strCmd );

                // Transfer/Launch to main program
                BackupUtil.StartProcess( "BackupSettings.exe",
                                         strCmd,
                                         Environment.CurrentDirectory );

                Environment.Exit( 0 );
                }
            else
                {
                //
                // Close Windows Explorer autoplay message
                //
                CloseAutoPlay.StartClosePopupThread( 10000 );

                //
                // Make window center on screen
                //
                if( adjustWindowPosition )
                    {
                    // Adjust for change in window width
                    mMainWin.Left -= ( 680 - mMainWin.Width ) / 2;
                    // Recentres for the 680-wide layout: a window 600 wide moves left by (680 -
                    // 600) / 2 = 40; the top shifts by the same rule against a height of 450.
                    mMainWin.Top -= ( 450 - mMainWin.Height ) / 2;
                    }

                // Width, MinWidth and MaxWidth all set to 680 so the user cannot change the width.
                mMainWin.Width = 680;
                mMainWin.MinWidth = 680;
                mMainWin.MaxWidth = 680;
                mMainWin.Topmost = true;

                //
                // Take down intro page, bring up backup window
                //
                Visibility = Visibility.Collapsed;
                // Is it a data or system backup?
                if( BackupConfig.Instance[mJobGuid].Schedule.IsDataBackup )
                    {
                    // The page type follows the job's schedule type, not the incremental flags;
                    // each page sits in row 1 of the main grid.
                    mDataPage = new LaunchDataBackup( mJobGuid, BackupConfig.Instance[mJobGuid].JobName );
                    Grid.SetRow( mDataPage, 1 );
                    mMainWin.MainGrid.Children.Add( mDataPage );
                    }
                else
                    {
                    mSystemBackupPage = new LaunchSystemBackup( mJobGuid );
                    Grid.SetRow( mSystemBackupPage, 1 );
                    mMainWin.MainGrid.Children.Add( mSystemBackupPage );
                    }
                }
            }

        //-------------------------------------------------------------
        private void btnCancel_Click( object sender, RoutedEventArgs e )
            {
            try
                {
                // Hides the window at once; the exit is queued at ApplicationIdle so the hide can
                // render before the pipe is closed.
                ShowWindowCallback( false );

                Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new System.Threading.ThreadStart( delegate
                        {
                        mServicePipe.ClosePipe();

                        // Pauses 1.5 s after closing the pipe, then exits with code 0.
                        System.Threading.Thread.Sleep( 1500 );
                        mReturnCode = 0;
                        Environment.Exit( mReturnCode );
                        } ) );
                }
            catch( Exception ex )
                {
                mLog.LogError( "btnCancel_Click: Exception error=" + ex.Message );
                }
            }

        //-----------------------------------------------------------------------
        private void HideControl()
            {
            // Called through HideCallerWindow from the polling timer thread, so all UI work is
            // queued on the dispatcher at Send priority.
            if( mExitOnConnection == true )
                {
                // Hide main window so when we send MainWindow.Exit() to 
                // ScheduleLauncher window, the main window will not flash 
                // the intro page (in mMessageEventHandler)
                Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.Send,
                    new System.Threading.ThreadStart( delegate
                        {
                        mMainWin.Visibility = Visibility.Hidden;
                        } ) );

                // Exit app if we never end up connecting to the intended backup target
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Interval = 5 * 1000;
                timer.Elapsed += ExitWindow;
                timer.Enabled  = true;
                }
            else
                {
                Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.Send,
                    new System.Threading.ThreadStart( delegate
                        {
                        LaunchBackupWindow( true );
                        } ) );
                }
            }

        //-----------------------------------------------------------------------
        public static void ExitWindow( System.Object myObject, EventArgs myEventArgs )
            {
            // Exit app if we never end up connecting to the intended backup target
            Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.Send,
                new System.Threading.ThreadStart( delegate
                    {
                    // Queued on the dispatcher because Elapsed fires on a thread-pool thread.
                    Environment.Exit( 1 );
                    } ) );
            }

        public void ExitWithError( ErrorCodes error )
            {
            // Invoke is synchronous and the delegate always exits, so a call made on another
            // thread blocks until the process ends; OK skips the error report and any other code
            // writes one first.
            Application.Current.Dispatcher.Invoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.Send,
                new System.Threading.ThreadStart( delegate
                    {
                    if( error != ErrorCodes.OK )
                        {
                        BackupUtil.CreateErrorReport( error, mJobGuid, true, MainWindow.mLaunchedByScheduler, mLog );
                        }

                    Environment.Exit( 0 );
                    } ) );
            }

        //-----------------------------------------------------------------------
        private PipeServer.MessageStruct GetServerMessage( byte[] message )
            {
            // Copies the first SizeOf(MessageStruct) bytes of the raw message to unmanaged memory
            // and marshals them back into a struct; Marshal.Copy throws if the array is shorter
            // than that.
            int intSize = Marshal.SizeOf( typeof( PipeServer.MessageStruct ) );
            IntPtr buffer = Marshal.AllocHGlobal( intSize );
            Marshal.Copy( message, 0, buffer, intSize );
            PipeServer.MessageStruct msgStruct = (PipeServer.MessageStruct)
                    Marshal.PtrToStructure( buffer, typeof( PipeServer.MessageStruct ) );
            Marshal.FreeHGlobal( buffer );
            return msgStruct;
            }


        //-----------------------------------------------------------------------
        //  Unlock the drive
        //-----------------------------------------------------------------------
        public bool UnlockDrive()
            {
            // Returns false after sending an unlock request (the caller must wait for
            // EncryptUnlockVolumesDone) and true after PasswordPrompt exits with a nonzero code;
            // every other path ends the process.
            DeviceList deviceList = new DeviceList( false, false, mLog );

            if( deviceList.mBackupDevice == null )
                {
                ExitWithError( ErrorCodes.EncryptPasswordNotOnFile ); // "Device not found"
                Environment.Exit( 0 );
                }

            // A non-empty bitlockerString is a stored, encrypted password; empty means none was
            // saved.
            if( deviceList.mBackupDevice.bitlockerString != string.Empty )
                {
                //
                // Decrypt the password
                //
                var ver = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute( 
                            Assembly.GetExecutingAssembly(), typeof( AssemblyCompanyAttribute ), false );
                // The decryption key is the executing assembly's company attribute; while
                // debugging, a fixed string replaces it.
                string var = ver.Company;
                if( Logging.IsDebuggingActive == true )
                    {
                    var = "COMPANY_NAME_PLACEHOLDER"; // Other builds have empty AssemblyCompanyAttribute
                    }
                int lengthToDecrypt = 0;
                string decryptedPassword = AESThenHMAC.SimpleDecryptWithPassword( deviceList.mBackupDevice.bitlockerString, var, lengthToDecrypt );
                // Null means the stored string could not be decrypted with that key.
                if( decryptedPassword == null )
                    {
                    ExitWithError( ErrorCodes.EncryptDecryptionFailed );
                    Environment.Exit( 0 );
                    }

                // Unlock encrypted volume
                PipeServer.MessageStruct ms;
                ms = new PipeServer.MessageStruct();
                ms.id      = PipeServer.MessageFlag.EncryptUnlockVolumes;
                // The password is sent in quotes after /ENCPASS.
                ms.message = "/ENCPASS \"" + decryptedPassword + "\"";
                mServicePipe.SendMessage( ms );
                mLog.LogText( "MessageReceived=EncryptUnlockVolumes" );
                return false;
                }
            else
                {
                // No stored password: an unattended run cannot prompt, so it re-protects a drive
                // it enabled and exits with an error.
                if( MainWindow.mLaunchedByScheduler )
                    {
                    // Protection goes back on first: ExitWithError ends the process.
                    if( mDriveWasDisabled )
                        {
                        ProtectDrive();
                        }
                    ExitWithError( ErrorCodes.SetupEncryptPasswordMissing );
                    Environment.Exit( 0 );
                    }
                else
                    {
                    mLog.LogText( "UnlockDrive: Launch PasswordPrompt" );
                    // Set before the prompt opens so service replies that arrive meanwhile are
                    // ignored.
                    mIgnoreMessage = true;
                    Process unlockDriveProcess = new Process();
                    unlockDriveProcess.StartInfo.FileName         = "PasswordPrompt.exe";
                    unlockDriveProcess.StartInfo.Arguments        = "/LockStatus /NoOptions";
                    unlockDriveProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
                    unlockDriveProcess.Start();
                    // Blocks the calling thread until the prompt closes; exit code 0 re-protects a
                    // drive that was enabled and ends this process, and any other code returns
                    // true.
                    unlockDriveProcess.WaitForExit();
                    if( unlockDriveProcess.ExitCode == 0 )
                        {
                        if( mDriveWasDisabled )
                            {
                            ProtectDrive();
                            }
                        Environment.Exit( 0 );
                        }
                    // Else password prompt exit code == 2, drive unlocked 
                    }
                }

            return true;
            }

        //-----------------------------------------------------------------------
        //  Protect the drive
        //-----------------------------------------------------------------------
        public void ProtectDrive()
            {
            PipeServer.MessageStruct ms;
            ms         = new PipeServer.MessageStruct();
            ms.id      = PipeServer.MessageFlag.CommandBackupTarget;
            // Same command as the constructor's /L 0 request but with /L 1; mTargetDevice must be
            // non-null here.
            ms.message = "/L 1 /D " + mTargetDevice.deviceSignature;
            mServicePipe.SendMessage( ms );
            mLog.LogText( "ProtectDrive: SendMessage=TargetStatus" );
            }

        //-----------------------------------------------------------------------
        //  Message received from the service loop
        //-----------------------------------------------------------------------
        public void MessageReceived( byte[] message )
            {
            // Dispatches on the first byte of the raw message, which holds the MessageFlag; the
            // struct is unpacked only inside the matching branch, and any exception is logged and
            // swallowed.
            try
                {
                if( message[0] == (byte)PipeServer.MessageFlag.RequestIncrementalSystemTotalDone )
                    {
                    mLog.LogText( "MessageReceived=IncrementalSystemTotalDone" );
                    PipeServer.MessageStruct msgStruct = GetServerMessage( message );
                    Thread.Sleep( 300 );    // Wait for screen re-draw before launching new window
                    // mSystemBackupPage is set only when LaunchBackupWindow opened a system backup
                    // page.
                    mSystemBackupPage.GetIncrementalSystemTotals( msgStruct.message );
                    }

                else if( message[0] == (byte)PipeServer.MessageFlag.CommandBackupTargetDone )
                    {
                    if( mIgnoreMessage )
                        {
                        return;
                        }

                    Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        new System.Threading.ThreadStart( delegate
                            {
                            mLog.LogText( "MessageReceived=TargetStatusDone" );
                            PipeServer.MessageStruct msgStruct = GetServerMessage( message );
                            // A reply of "-1" ends the run: scheduled runs report Cancelled, and
                            // manual runs exit without a report.
                            if( msgStruct.message == "-1" )
                                {
                                if( MainWindow.mLaunchedByScheduler )
                                    {
                                    ExitWithError( ErrorCodes.Cancelled );
                                    }
                                else
                                    {
                                    ExitWithError( ErrorCodes.OK );
                                    }
                                return;
                                }

                            mLog.LogText( "MessageReceived: BitLocker status="              + 
                                          BackupConfig.Instance.ConfigBitLockerStatus.ToString() );
                            // An unlock is needed when the config marks the drive locked, or when
                            // the drive was enabled here with BitLocker on but not on the
                            // schedule; false from UnlockDrive means wait for the unlock reply.
                            if( BackupConfig.Instance.BitLockerLocked ||
                                ( mDriveWasDisabled &&
                                  BackupConfig.Instance.BitLockerEnabled &&
                                  !BackupConfig.Instance.IsBitLockerOnSchedule ) )
                                {
                                if( !UnlockDrive() )
                                    {
                                    return;
                                    }
                                }

                            //
                            // if we've gotten this far, then the drive is unlocked and unprotected
                            // we can continue...
                            //
                            LaunchBackupWindow( false );
                            } ) );
                    }

                else if( message[0] == (byte)PipeServer.MessageFlag.EncryptGetDeviceStatusDone )
                    {
                    if( mIgnoreMessage )
                        {
                        return;
                        }
                    mLog.LogText( "MessageReceived=EncryptGetDeviceStatusDone" );
                    PipeServer.MessageStruct msgStruct = GetServerMessage( message );
                    // The reply starts with the numeric status followed by a space, so "N rest"
                    // gives status N; with no space IndexOf returns -1, Substring throws and the
                    // catch logs it.
                    mDriveStatus = (BackupConfig.BitLockerStatus)
                                            Convert.ToInt32( msgStruct.message.Substring( 0, msgStruct.message.IndexOf( " " ) ) );
                    // Only EncryptedReboot triggers an unlock; every other status goes straight to
                    // the backup window.
                    if( mDriveStatus == BackupConfig.BitLockerStatus.EncryptedReboot )
                        {
                        if( !UnlockDrive() )
                            {   // Unlock drive if it's not
                            return;
                            }
                        }

                    Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.Background,
                        new System.Threading.ThreadStart( delegate
                            {
                            mLog.LogText( "MessageReceived=EncryptGetDeviceStatusDone: Device ok" );
                            LaunchBackupWindow( false );
                            } ) );
                    }

                else if( message[0] == (byte)PipeServer.MessageFlag.EncryptUnlockVolumesDone )
                    {
                    if( mIgnoreMessage )
                        {
                        return;
                        }

                    mLog.LogText( "MessageReceived=EncryptUnlockVolumesDone" );
                    PipeServer.MessageStruct msgStruct = GetServerMessage( message );
                    // Only the first character is read: "1" means success, any other digit exits
                    // with a decryption error, and a non-digit throws into the catch.
                    uint error = Convert.ToUInt32( ( msgStruct.message.Substring( 0, 1 ) ) );
                    if( error != 1 )
                        {
                        ExitWithError( ErrorCodes.EncryptDecryptionFailed );
                        return;
                        }

                    DeviceList deviceList = new DeviceList( false, false, mLog );
                    // A scheduled run with a stored password passes the job to BackupSettings.exe
                    // with the same switches as LaunchBackupWindow and exits.
                    if( MainWindow.mLaunchedByScheduler && deviceList.mBackupDevice.bitlockerString != string.Empty )
                        {
                        //
                        // Launch main program
                        //     Origional description:
                        //         On next reboot, drive will stay unlocked. We'll lock it when 
                        //         the backup has completed (before or after reboot)
                        //
                        string strParams = "";
                        if( !MainWindow.mIncrementalDataBackup )
                            {
                            strParams = " /FULL";
                            }
                        else if( !MainWindow.mIncrementalSysBackup )
                            {
                            strParams = " /FullSystem";
                            }
                        mLog.LogText( "MessageReceived=EncryptUnlockVolumesDone: Launch BackupSettings" );
                        BackupUtil.StartProcess( "BackupSettings.exe",
                                                 "/GUID " + mJobGuid.ToString() + " /TASKSCHEDULER" + strParams,
                                                 Environment.CurrentDirectory );

                        Environment.Exit( 0 );
                        }

                    // Otherwise the backup window opens on the dispatcher with the drive now
                    // unlocked.
                    Application.Current.Dispatcher.BeginInvoke( (DispatcherPriority)System.Windows.Threading.DispatcherPriority.Background,
                        new System.Threading.ThreadStart( delegate
                            {
                            mLog.LogText( "MessageReceived=EncryptUnlockVolumesDone: Backup on connection with drive unlocked" );
                            LaunchBackupWindow( false );
                            } ) );
                    }
                }
            catch( Exception ex )
                {
                mLog.LogError( "MessageReceived: Exception error=" + ex.Message );
                }
            }
        }
    }
