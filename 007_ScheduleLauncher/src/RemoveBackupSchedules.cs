/*
 * Sends the backup service an uninstall request and then ends the process. The server process is
 * started if it is not running, and the pipe connection is retried until it succeeds or the
 * retries run out. An UNINSTALL request is then sent. The process exits with code 1 on whichever
 * comes first: the service's UNINSTALL_COMPLETE reply or a ten-second timer.
 */
namespace ScheduleLauncher
{
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using BackupUtilities;


   // The reason this class access the service directly instead of piping to the BackupSettings application
   // is that Windows does not cleanly close the service and leaves it hanging. The result is that the
   // the install cannot remove itself because the service and its files are in use and cannot be deleted.
   //
   // Communicate with the BackupServer from this application must be done directly between the apps.
   //
   internal class RemoveBackupSchedules
   {
      private static Logging           mAppLog = new Logging( Logging.LogFile.Uninstaller );
      private static PipeClient        mServicePipe = new PipeClient( PipeAccess.Service, Logging.LogFile.Uninstaller );
      /// <summary>
      /// Seconds the dispatcher timer waits for the uninstall reply before the process exits
      /// anyway.
      /// </summary>
      private const  int               mUninstallWait = 10;

      public void ConnectToServiceAndRemoveBackupSchedules()
      {
         
         // Check if backupserver is running & start if not
         try
         {
            if ( BackupUtil.IsProcessRunning( "BackupServer" ) == false )
            {
               // Started hidden from the application's own folder, with /uninstaller passed to the
               // server.
               System.Diagnostics.Process appProcess = new System.Diagnostics.Process() { StartInfo = { FileName = Logging.GetAppPath(false) + @"\BackupServer.exe" } };
               appProcess.StartInfo.Arguments = "/uninstaller";
               appProcess.StartInfo.WorkingDirectory = Logging.GetAppPath( false );
               appProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
               appProcess.Start();
               mAppLog.LogText( "ConnectToServiceAndRemoveBackupSchedules: Server launch required" );
            }
         }
         catch ( Exception error )
         {
            mAppLog.LogError( "ConnectToServiceAndRemoveBackupSchedules: Server launch exception error=" + error.Message );
         }

         try
         {
            // Counts failed attempts only: each waits 500 ms before connecting, so 20 failures
            // give up after about ten seconds. A success adds a 500 ms pause and ends the loop,
            // because Connected is then true.
            int WaitTime = 20;
            while ( (mServicePipe.Connected == false) && (WaitTime > 0) )
            {
					Thread.Sleep( 500 );
					mServicePipe.Connect();

               if ( mServicePipe.Connected )
               {
                  Thread.Sleep( 500 );
               }
               else
               {
                  WaitTime--;
               }
            }

            if (mServicePipe.Connected == false)
            {
               mAppLog.LogText( "ConnectToServiceAndRemoveBackupSchedules: Server failed to connect" );
               // Without a connection the request cannot be sent, so the process ends here with
               // exit code 1.
               Environment.Exit( 1 );
            }
         }
         catch ( Exception error )
         {
            mAppLog.LogError( "ConnectToServiceAndRemoveBackupSchedules: Connection exception error=" + error.Message );
         }

         // Subscribed before the request is sent, so the reply to it reaches MessageReceived.
         mServicePipe.MessageFromServer += new PipeClient.MessageReceivedFromServer( MessageReceived );

         try
         {
            PipeServer.MessageStruct request = new PipeServer.MessageStruct();
            request.id = PipeServer.MessageFlag.UNINSTALL;
            // The message carries the boot menu display name with each "@" replaced by the product
            // name.
            request.message = Resources.LauncherStrings.Option_BootMenu_DisplayName.Replace( "@", Shared.SkinSettingsAccess.ProductName );
            mServicePipe.SendMessage( request );
            mAppLog.LogText( "ConnectToServiceAndRemoveBackupSchedules: SendMessage=Uninstall" );

            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the
            // timeout fires only while that dispatcher is processing messages.
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler( dispatcherTimer_Tick );
            dispatcherTimer.Interval = new TimeSpan( 0, 0, mUninstallWait ); // rest for 10 seconds
            dispatcherTimer.Start();
         }
         catch ( Exception error )
         {
            mAppLog.LogError("ConnectToServiceAndRemoveBackupSchedules: CreateSchedule exception error=" + error.Message );
         }
      }

      public static void MessageReceived( byte[] message )
      {
         try
         {
            // Only the first byte is checked, as the message flag; an empty or null array throws,
            // and the catch below logs the error instead of exiting.
            if ( message[0] == (byte)PipeServer.MessageFlag.UNINSTALL_COMPLETE )
            {
               Environment.Exit( 1 );
            }
         }
         catch ( Exception error )
         {
            mAppLog.LogError( "MessageReceived: Exception error=" + error.Message );
         }
      }

	   private void dispatcherTimer_Tick( object sender, EventArgs e )
	   {
		   // Timeout path: exits with code 1, the same code used when the completion reply
		   // arrives.
		   Environment.Exit( 1 );
	   }
	}
}
