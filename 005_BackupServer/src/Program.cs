using System.Diagnostics;
using System.Runtime.CompilerServices;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

using Alphaleonis.Win32.Filesystem;

using BackupUtilities;
using BackupEngine;

namespace BackupServer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // "/RESTART" (exact case) lets this instance run even when another one already holds
            // the mutex.
            bool startupStatus = false;

            // look for startup on reboot
            foreach(string arg in args)
            {
                if (arg == "/RESTART")
                {
                    startupStatus = true;
                    break;
                }
            }
            
            // setup a mutex for this instance
            using (Mutex mutex = new Mutex(true, "BackupServer", out bool createdNew))
            {
                // Exit if it is restart and another instance is running
                if (!startupStatus && createdNew == false)
                {
                    // ignore exit if debug is running
                    bool debugging = true;
                    // A second instance without /RESTART exits with code 1. When debugging is
                    // active it instead kills the listed processes, including any running
                    // BackupServer, and carries on.
                    if (Logging.IsDebuggingActive)
                    {
                        // kill child applications
                        BackupUtil.KillProcessIfRunning("PasswordPrompt", false);
                        BackupUtil.KillProcessIfRunning("BackupMonitor", false);
                        BackupUtil.KillProcessIfRunning("BackupSettings", false);
                        BackupUtil.KillProcessIfRunning("MessageWindow", false);
                        BackupUtil.KillProcessIfRunning("ScheduleLauncher", false);
                        BackupUtil.KillProcessIfRunning("BackupServer", false);

                        // start up the application
                        debugging = false;
                    }
                    // end the app if not debugging
                    if (debugging)
                        Environment.Exit(1);
                }
                // run the app if this is the first instance
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The using block ends only after Application.Run returns, so the mutex is
                    // held while the form runs.
                    Application.Run(new Form1());
                }
                catch (Exception e)
                {
                    // log any uncaught exceptions
                    Logging s = new Logging(Logging.LogFile.SERVER_LOG);
                    // Exceptions that escape the message loop are logged and not rethrown.
                    s.LogError("Main: Exception error=" + e.Message);
                    s.LogError("Main: Stack Trace=" + e.StackTrace);
                    if (e.InnerException != null)
                        s.LogText("Main: InnerException error=" + e.InnerException.Message);
                }
            }
        }
    }
}
