/*
 * Prompts the user, when a backup job comes due or its device is connected, to pick a full or
 * incremental data backup, and passes that choice to the BackupSettings process. The constructor
 * hides the main window and reads the job's queued file count and size from the backup queue
 * database. It preselects the full option when nothing is queued, then shows the window again. OK
 * either exits with the choice encoded in the exit code, when BackupSettings is already running,
 * or starts BackupSettings with command-line switches. Cancel may first ask the service to disable
 * a protected backup device again, then exits.
 */
namespace ScheduleLauncher
{
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using BackupUtilities;
using Shared;
using SqlItemQueue;
using ScheduleLauncher.Resources;

   public partial class LaunchDataBackup : BaseBackup
   {
      /// <summary>
      /// Read once, at type initialization, from the application's main window; the constructor and
      /// Cancel hide and show this window around the dialog.
      /// </summary>
      private static MainWindow mMainWin = System.Windows.Application.Current.MainWindow as MainWindow;
      private SQLiteFiles mDbSchedule;
      /// <summary>
      /// Window heights for the full and incremental options; the click handlers set MinHeight,
      /// MaxHeight and Height to the same value, which fixes the window at that height.
      /// </summary>
      private uint MainHeightFull = 455;
      private uint MainHeightInc  =  410;

      public LaunchDataBackup( Guid jobGuid, string jobName )
      {
         try
         {
            mJobGuid = jobGuid;
            CheckActivation();
            InitializeComponent();
            // Hidden while the title and totals are set up, then shown again at the end of both
            // the success path and the error path below.
            mMainWin.Hide();

            if ( (MainWindow.mLaunchedBySettings) || (MainWindow.mLaunchedByMonitor) )
            {
               tbTitle.Text          = "Options for Launching a Backup" ;
               tbTitle.FontSize      = 24D;
               tbTitle.TextAlignment = System.Windows.TextAlignment.Left;
            }
            else
            {
               tbTitle.Text          = "You just connected your backup device.\r\nWould you like to launch a backup?" ;
               tbTitle.TextAlignment = System.Windows.TextAlignment.Left;
            }

            try
            {
               UInt32 fileCount = 0;
               UInt64 fileTotal = 0;
               UInt32 backupGroup = 0;
               mDbSchedule = new SQLiteFiles( SqlDatabaseType.BackupQueues, mAppLog );

               mDbSchedule.GetFileTotalsForJob( mJobGuid, ref fileCount, ref fileTotal, ref backupGroup );
               // The "#,#" format renders zero as an empty string, so zero is written out
               // explicitly; 1234567 shows as 1,234,567 in an English culture.
               tbIncFileCount.Text = (fileCount == 0) ? "0" : fileCount.ToString( "#,#" );
               tbIncFileTotal.Text = fileTotal.ToFileSize();

               // With no files queued for an incremental run, full is forced: the radio is checked
               // and the window is sized as if full had been clicked. The handlers are called
               // directly with null arguments, which they do not use.
               if ( fileCount == 0 )
               {
                  this.DataContext = 1;
                  radioFullData.IsChecked = true;
                  radioFullSys_Click( null, null );
                  mAppLog.LogError( "LaunchSystemBackup: incremental backup totals=0" );
               }
               else
               {
                  radioIncremental_Click( null, null );
               }

               mMainWin.Show();
            }
            catch ( Exception error )
            {
               // A failure reading the totals is logged but not fatal; the window is still shown.
               mAppLog.LogError( "LaunchSystemBackup: Exception error retrieving incremental backup totals=" + error.Message );
               mMainWin.Show();
            }
         }
         catch ( Exception error )
         {
            mAppLog.LogError( "LaunchDataBackup: Guid=" + mJobGuid.ToString() + " -> Exception Error=" + error.Message );

            // Any other failure during construction tells the user and ends the launcher with exit
            // code 1.
            MessageBox.Show( LauncherStrings.Errors_ScheduledBackupFailed, SkinSettingsAccess.ProductName );
            Environment.Exit( 1 );
         }
      }

      private void radioIncremental_Click( object sender, RoutedEventArgs e )
      {
         System.Windows.Application.Current.MainWindow.MaxHeight = MainHeightInc;
         System.Windows.Application.Current.MainWindow.MinHeight = MainHeightInc;
         System.Windows.Application.Current.MainWindow.Height    = MainHeightInc;
      }

      private void radioFullSys_Click( object sender, RoutedEventArgs e )
      {
         System.Windows.Application.Current.MainWindow.MaxHeight = MainHeightFull;
         System.Windows.Application.Current.MainWindow.MinHeight = MainHeightFull;
         System.Windows.Application.Current.MainWindow.Height    = MainHeightFull;
      }

      private void btnOK_Click( object sender, RoutedEventArgs e )
      {
         ShowWindow( false );
         if ( BackupUtil.IsProcessRunning( "BackupSettings" ) )
         {
            // IsChecked is a nullable bool, so == true treats an unset radio as incremental. The
            // purge flag is OR-ed into the same value, so one exit code carries both the backup
            // type and the purge choice.
            LauncherExitCodeOptions exitCode = (this.radioFullData.IsChecked == true) ? LauncherExitCodeOptions.LAUNCH_DATA_FULL : LauncherExitCodeOptions.LAUNCH_DATA_INCREMENTAL;
            if ( this.tsVersions.IsChecked == true )
            {
               exitCode |= LauncherExitCodeOptions.LAUNCH_PURGE;
            }

            Environment.Exit( ( int )exitCode );
         }         
         else
         {
            // When BackupSettings is not running, the choice travels as arguments instead, e.g.
            // "/GUID <job guid> /FULL /PurgeVersions" for a full backup with purging, or just
            // "/GUID <job guid>" for incremental without purging.
            System.Diagnostics.Process appProcess = new System.Diagnostics.Process() { StartInfo = { FileName = "BackupSettings" } };
            appProcess.StartInfo.Arguments = ( this.radioFullData.IsChecked == true ) ? "/GUID " + mJobGuid.ToString() + " /FULL" : "/GUID " + mJobGuid.ToString();
            appProcess.StartInfo.Arguments += ( this.tsVersions.IsChecked == true ) ? " /PurgeVersions" : "";
            appProcess.Start();

            mAppLog.LogText( "LaunchDataBackup::btnOK_Click: Backup launched successfully" );
            Environment.Exit( 1 );
         }
      }

      private void btnCancel_Click( object sender, RoutedEventArgs e )
      {
         mMainWin.Hide();

         if ( ConnectDevice.mDriveWasDisabled == true )
         {
            // A job missing from the configuration counts as unprotected.
            bool isProtectedBackup = mBackupConfig[ mJobGuid ]?.Schedule.IsRansomwareProtection ?? false;
            if ( isProtectedBackup == true )
            {
               PipeServer.MessageStruct request = new PipeServer.MessageStruct();
               request.id = PipeServer.MessageFlag.DISABLE_DEVICE;
               // Asks the service to disable the target device, identified by its signature,
               // because the user declined to back up to it.
               request.message = "/L 1 /D " + ConnectDevice.mTargetDevice.deviceSignature;            
               ConnectDevice.mServicePipe.SendMessage( request );
               mAppLog.LogText( "btnCancel_Click: SendMessage=TargetStatus" );
            }
         }

         mAppLog.LogText( "LaunchDataBackup::btnCancel_Click: Scheduled backup cancelled by user" );
         try
         {
            ShowWindow( false );
            // Queued at ApplicationIdle so this handler returns and pending UI work runs first;
            // the catch below covers only the queuing, not the delegate. The delegate closes the
            // pipe and pauses 1.5 seconds before exiting with code 0.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.ApplicationIdle, ( ThreadStart )delegate ()
                 {
                     ConnectDevice.mServicePipe.ClosePipe();

                     Thread.Sleep( 1500 );
                     ConnectDevice.mReturnCode = 0;
                     Environment.Exit( ConnectDevice.mReturnCode );
                 } );
         }
         catch ( Exception error )
         {
            mAppLog.LogError( "LaunchDataBackup: Exception error="  + error.Message );
         }
      }
   }
}
