/*
 * Runs the backup service process, from startup checks to pipe requests and file watching. The
 * constructor checks the trial, the license agreement and the logon tasks, syncs a registry
 * policy, and builds the device list and databases. It then starts file watching and a
 * device-watcher thread. MessageReceived is the central dispatcher: the first byte of each pipe
 * message selects a branch, GetServerMessage decodes the rest, slash switches are parsed out of
 * the text, and most branches reply with a matching "...1" flag through mServicePipe, often from a
 * new thread. WatchBackupJobs and StopWatcher rebuild and tear down mWatcherJobHash under
 * watcherLock, and watcher events queue ChangedThread work items. Static flags such as
 * mBackupInProgress, mPauseBackups and mProgressLock are shared by the pipe handlers, worker
 * threads and the two timers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Alphaleonis.Win32.Filesystem;
using System.Reflection;
using BackupUtilities;
using BackupUtilities.Shared;
using BackupEngine;
using System.Xml;
using CloudBackupEngine;
using SqlItemQueue;
using static BackupEngine.BackupObject;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;

namespace BackupServer
{
    /// <summary>
    /// Nearly all state is static and shared by the pipe handler threads, the timer callbacks and
    /// the watcher events. The only instance field is mWatcherJobHash, so the watcher methods and
    /// MessageReceived must run on the same BackupServer object that the constructor wired to the
    /// pipe.
    /// </summary>
    public class BackupServer : IDisposable
    {
        /// <summary>
        /// Cached references to the engine, restore and configuration singletons. Every handler
        /// reads and writes the same configuration object, so a ReadBackupJobs call in one branch
        /// changes what every other thread sees.
        /// </summary>
        public static BackupObject mBackupEngine = BackupObject.Instance;
        public static RestoreObject mRestoreEngine = RestoreObject.Instance;
        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        /// <summary>
        /// Neither Dispose overload releases anything; the static pipes are disposed in
        /// StopAllServices just before the process exits.
        /// </summary>
        void IDisposable.Dispose()
        {

        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Powers of two, so values could be combined as flags; each watcher event handler passes
        /// exactly one of them to ChangedThread. Deleted is declared, but no Deleted event is
        /// subscribed in WatchBackupJobs.
        /// </summary>
        public enum WatcherChangeType { Created = 1, Deleted = 2, Changed = 4, Renamed = 8 }
        /// <summary>
        /// Shapes of WatchBackupJobs and StopWatcher; the constructor stores both in the static
        /// callbacks below so that code without a BackupServer reference can restart or stop file
        /// watching.
        /// </summary>
        public delegate bool StartWatcherDelegate();
        public delegate void StopWatcherDelegate();

        /// <summary>
        /// One watched source item of a job. watch becomes true only after the watcher was created
        /// and EnableRaisingEvents was set, and StopWatcher sets it back to false.
        /// </summary>
        public struct ItemData
        {
            public TurboWatcher watcher;
            public bool watch;
        }

        /// <summary>
        /// All watchers of one backup job. numberItems equals the job's item count and bounds the
        /// loop in StopWatcher. ItemArray stays null when the job has no items, and setGuid stays
        /// Guid.Empty when no item of the job got a watcher.
        /// </summary>
        public struct SetData
        {
            public Guid setGuid;
            public ItemData[] ItemArray;
            public uint numberItems;
            public bool watch;
        }

        /// <summary>
        /// Set in the constructor to WatchBackupJobs and StopWatcher. They stay null while the
        /// constructor has not yet reached that point, so any early caller must check them.
        /// </summary>
        public static StartWatcherDelegate mStartWatcherCallback = null;
        public static StopWatcherDelegate mStopWatcherCallback = null;
        /// <summary>
        /// Maps a job's setGuid to its boxed SetData. It is null until the first WatchBackupJobs
        /// call and is replaced by a new table on every call. Jobs without any watched item all
        /// share the Guid.Empty key, so the last one written wins.
        /// </summary>
        public Hashtable mWatcherJobHash;
        /// <summary>
        /// Static field initializers run in textual order, so this log already exists when the
        /// SQLiteFiles initializers further down receive it. The constructor later replaces it with
        /// a fresh instance.
        /// </summary>
        public static BackupUtilities.Logging mServerLog = new Logging(Logging.LogFile.Server);

        public static string microsoftsql = "Microsoft SQL Server";
        public static string mssql = "MSSQL";
        public static string newexchange = "Exchange Server";
        public static string oldexchange = "Exchsrvr";

        /// <summary>
        /// Set in the constructor only after the "/uninstaller" check, so it stays null in an
        /// uninstaller run.
        /// </summary>
        public static string mJobsPath = null;

        /// <summary>
        /// The service end of the client pipe. The constructor subscribes MessageReceived to it,
        /// and every reply in this class goes out through it.
        /// </summary>
        public static PipeServer mServicePipe = new PipeServer(PipeAccess.Service);
        /// <summary>
        /// Starts unsignalled. The progress and message callbacks block on it after each send.
        /// ProgessUpdateResponse, ClientFormatDone and CancelBackup set it, and being an
        /// AutoResetEvent it releases one waiter per Set.
        /// </summary>
        private static AutoResetEvent mProgressLock = new AutoResetEvent(false);
        /// <summary>
        /// Written by the PartitionAndFormatDevice and LaunchBackup handlers. The lambdas they
        /// start read this static field when they run, not a copy taken at the time the message
        /// arrived.
        /// </summary>
        public static Guid mJobGuid = Guid.Empty;
        /// <summary>
        /// Set by PauseBackup and cleared by ResumeBackup and CancelBackup, together with
        /// BackupData.mBackupPaused.
        /// </summary>
        public static bool mPauseBackups = false;
        /// <summary>
        /// Acts as the guard against a second partition request: the PartitionAndFormatDevice
        /// branch runs only while it is false. It is also set by LaunchBackup, and
        /// CheckForBackupsDuringPause skips its work while it is true.
        /// </summary>
        public static bool mBackupInProgress = false;
        public static bool mFormatInProgress = false;
        public static bool mPauseForCdpDrive = false;
        /// <summary>
        /// When true, DefaultPartitions passes "Convert" to DeviceList instead of the VHD path.
        /// </summary>
        public static bool DiskConvert = false;
        /// <summary>
        /// null means no backup device is known. Otherwise it holds that device's connected state,
        /// which DefaultPartitions also sets to true whenever a VHD capacity was given.
        /// </summary>
        public static bool? mTargetDevConnected = null;
        /// <summary>
        /// Outcome of the client's format step: "/OK" in a ClientFormatDone message sets it, and
        /// PartitionDevicePrgCallback returns it as 1 or 0.
        /// </summary>
        static bool mShellFormatStatus = false;

        public delegate void DeviceWatcherDelegate(bool register);
        /// <summary>
        /// Serializes WatchBackupJobs and StopWatcher. C# lock is reentrant, so WatchBackupJobs can
        /// call StopWatcher while it already holds this lock without deadlocking.
        /// </summary>
        private static object watcherLock = new object();
        /// <summary>
        /// Callback of mPauseTimer, which the constructor creates with a first run after 180000 ms
        /// (3 minutes) and a period of 60000 ms.
        /// </summary>
        private static TimerCallback timerDelegate = new TimerCallback(CheckForBackupsDuringPause);
        /// <summary>
        /// Callback of mSubscriptionTimer, which first runs after 10000 ms and then every
        /// 1000*60*60*24 = 86,400,000 ms, once a day.
        /// </summary>
        private static TimerCallback subscriptionDelegate = new TimerCallback(CheckCancelledSubscriptions);
        /// <summary>
        /// The timers are kept in static fields so the references stay alive and the callbacks keep
        /// firing. Both stay null in the editions and modes the constructor excludes.
        /// </summary>
        private static System.Threading.Timer mPauseTimer = null;
        private static System.Threading.Timer mSubscriptionTimer = null;

        /// <summary>
        /// One database handle per queue type, all logging to mServerLog. Of these, mDbPause is the
        /// one read by CheckForBackupsDuringPause to move paused items into the schedule queue.
        /// </summary>
        public static SQLiteFiles mDbTransaction = new SQLiteFiles((SqlDatabaseType)(SqlDatabaseType.Transaction), mServerLog);
        public static SQLiteFiles mDbBackup = new SQLiteFiles((SqlDatabaseType)(SqlDatabaseType.Backup), mServerLog);
        public static SQLiteFiles mDbSchedule = new SQLiteFiles((SqlDatabaseType)(SqlDatabaseType.Schedule), mServerLog);
        public static SQLiteFiles mDbPause = new SQLiteFiles((SqlDatabaseType)(SqlDatabaseType.Pause), mServerLog);
        public static SQLiteFiles mDbErrors = new SQLiteFiles((SqlDatabaseType)(SqlDatabaseType.Errors), mServerLog);

        /// <summary>
        /// Yields each stored SetData unboxed, which makes it a copy. Writes to its value fields
        /// are lost, but writes through ItemArray reach the shared array. The caller must check
        /// mWatcherJobHash for null first, and Hashtable order is unspecified.
        /// </summary>
        public IEnumerable GetJobs()
        {
            foreach (DictionaryEntry entry in mWatcherJobHash)
            {
                yield return (SetData)entry.Value;
            }
        }

        /// <summary>
        /// The order matters: timers, trial check, pipe wiring, logging, placeholder mode, license
        /// and task setup, registry sync, device list and jobs, databases, then watchers. Each
        /// later section sits in its own try, so a failure is logged and startup continues. Exit
        /// paths are the expired trial, a pending license agreement, the "/uninstaller" switch and
        /// a missing device list.
        /// </summary>
        public BackupServer()
        {
            // Background timers run only in the standard edition: not the flash installer or
            // cloning builds, not the CMS skin, not a preactivated transfer, and never under a
            // debugger.
            if (!mBackupConfig.ConfigFlashInstallerSoftware && !mBackupConfig.ConfigCloningSoftware)
            {
                Shared.SkinSettingsAccess.ReadSettings();
                if (!Shared.SkinSettingsAccess.IsCmsUi && !mBackupConfig.ConfigTransferPreactivated)
                {
                    if (!Logging.IsDebuggingActive)
                    {
                        mPauseTimer = new System.Threading.Timer(timerDelegate, null, 180000, 1000 * 60);
                        mSubscriptionTimer = new System.Threading.Timer(subscriptionDelegate, null, 10000, 1000 * 60 * 60 * 24);
                    }
                }
            }
            // An expired trial is checked twice, 15 seconds apart, so a status that changes during
            // that wait lets the server keep starting; otherwise the process exits with code 1
            // before wiring the pipe.
            if (BackupUtilities.SoftwareTrial.IsTrialExpired && !Logging.IsDebuggingActive)
            {
                Thread.Sleep(15000);
                if (BackupUtilities.SoftwareTrial.IsTrialExpired)
                {
                    Environment.Exit(1);
                }
            }

            // From here on, each client message reaches MessageReceived on the pipe's thread.
            mServicePipe.MessageFromClient += new PipeServer.MessageReceivedFromClient(MessageReceived);
            // Messages the backup engine raises through mUiCallback go to the client via
            // PartitionDeviceMsgCallback, which blocks up to 40 seconds for an acknowledgement.
            BackupObject.mUiCallback = PartitionDeviceMsgCallback;
            mStartWatcherCallback = WatchBackupJobs;
            mStopWatcherCallback = StopWatcher;
            mServerLog = new Logging(Logging.LogFile.Server);
            // Old logs are purged on each start unless level-2 detailed logging is on, which keeps
            // the history.
            if (!Logging.IsDetailedLoggingLevel2)
            {
                mServerLog.PurgeLogs(false);
            }

            // Log Environment and OS information
            mServerLog.LogText("OS Version: " + OSVersionInfo.Name + " " + OSVersionInfo.Edition);
            mServerLog.LogText("OS Version#: " + OSVersionInfo.mMajorVersion.ToString() + "." + OSVersionInfo.mMinorVersion.ToString());
            // The edition is written as eight hex digits, for example 48 becomes "0x00000030".
            mServerLog.LogText("OS Edition#: 0x" + OSVersionInfo.mEdition.ToString("X8"));

            try
            {
                // Called only when the OS is neither Windows 7 nor Windows 8. Any failure of the
                // native call, such as a missing entry point, is caught and logged so startup goes
                // on.
                if (!OSVersionInfo.IsWin7 && !OSVersionInfo.IsWin8)
                {
                    NativeMethods.RtlSetProcessPlaceholderCompatibilityMode(2);
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogError(@"BackupServer: RtlSetProcessPlaceholderCompatibilityMode Section Exception error=" + comException.Message);
            }

            // An uninstaller run keeps the pipe wiring done above but skips the license, tasks,
            // device list, databases and watchers. mJobsPath stays null.
            if (Environment.CommandLine.Contains("/uninstaller"))
            {
                return;
            }
            mJobsPath = BackupUtilities.Logging.GetBackupJobsPath();

            try
            {
                //-------------------------------------------------------------------------------
                // Check for and launch license agreeement
                //-------------------------------------------------------------------------------
                if (mBackupConfig.IsInstallationJustStarted && !mBackupConfig.ConfigFlashInstallerSoftware && !Environment.CommandLine.Contains("/UNINSTALL"))
                {
                    // While the installation is still in its first run, the license agreement
                    // program is started from the application folder and the server exits with
                    // code 1, so nothing below runs until a later start.
                    BackupUtilities.BackupUtil.StartProcess(Logging.GetAppPath(false) + @"\LicenseAgreement.exe",
                                                 "",
                                                 Logging.GetAppPath(false),
                                                 ProcessWindowStyle.Normal,
                                                 0);

                    Environment.Exit(1);
                    return;
                }

                //-------------------------------------------------------------------------------
                // Add the server as a logon task to the Windows Task Scheduler.
                // Add the monitor as a logon task to the Windows Task Scheduler.
                //-------------------------------------------------------------------------------
                if (!mBackupConfig.ConfigCloningSoftware && !mBackupConfig.ConfigFlashInstallerSoftware)
                {
                    string applicationPath = string.Empty;
                    // In the secure boot build the task target is rebuilt from the assembly's
                    // company and product attributes under Program Files, with "\x64" added on a
                    // 64-bit platform, for example "<Program Files>\<Company>\<Product>\x64".
                    // Other builds use the folder of the running assembly.
                    if (mBackupConfig.ConfigSecureBootSoftware)
                    {
                        Attribute attribCompany = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false);
                        Attribute attribProduct = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false);
                        AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)attribCompany;
                        AssemblyProductAttribute product = (AssemblyProductAttribute)attribProduct;

                        applicationPath = GetSpecialFolderPath.GetProgramFilesFolder() + "\\" + company.Company + "\\" + product.Product + ((Logging.GetPlatform() == Logging.Platform.x64) ? "\\x64" : "");
                    }
                    else
                    {
                        applicationPath = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    }

                    BackupScheduler backupScheduler = new BackupScheduler();

                    // Two logon tasks are registered, named from the product string plus " Server"
                    // and " Monitor"; only the monitor task gets the "/STARTUP" argument.
                    if (!Logging.IsDebuggingActive)
                    {
                        string taskname = Logging.GetProductString + " Server";
                        backupScheduler.CreateLogonScheduledTask(taskname, applicationPath, "", "BackupServer.exe");

                        taskname = Logging.GetProductString + " Monitor";
                        backupScheduler.CreateLogonScheduledTask(taskname, applicationPath, "/STARTUP", "BackupMonitor.exe");
                    }
                }
                try
                {
                    // Keeps EnableLinkedConnections in step with ConfigMappedDriveAccess. A
                    // missing value counts as 0 and is set to 1 when mapped-drive access is on; a
                    // value of 1 is reset to 0 when it is off. Any other value is left alone, and
                    // a non-integer value makes the cast throw into the catch below.
                    RegistryKey localMachine32RegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true);
                    if (localMachine32RegKey != null)
                    {
                        Object oRegVal = localMachine32RegKey.GetValue("EnableLinkedConnections") ?? 0;
                        if ((int)oRegVal == 0 && mBackupConfig.ConfigMappedDriveAccess)
                        {
                            localMachine32RegKey.SetValue("EnableLinkedConnections", 1);
                        }
                        else if ((int)oRegVal == 1 && !mBackupConfig.ConfigMappedDriveAccess)
                        {
                            localMachine32RegKey.SetValue("EnableLinkedConnections", 0);
                        }
                    }
                    localMachine32RegKey.Close();
                }
                catch (Exception regException)
                {
                    mServerLog.LogError(@"BackupServer: Registry linked connections exception error=" + regException.Message);
                }
            }
            catch (Exception applaunchException)
            {
                mServerLog.LogError(@"BackupServer: App launch section exception error=" + applaunchException.Message);
            }

            try
            {
                //-------------------------------------------------------------------------------
                // Check for the list of initialized devices
                //-------------------------------------------------------------------------------
                if (!mBackupConfig.ConfigFlashInstallerSoftware)
                {
                    //-------------------------------------------------------------------------------
                    // Check for and create the shadow copy management vss and swprv service entries
                    //-------------------------------------------------------------------------------
                    CheckShadowCopyServices();
                }

                // The DeviceList constructor is what writes the device list file. When the file is
                // missing, the list is rebuilt once after 1.5 seconds. If it is still missing, the
                // constructor returns here, so no jobs are read and no watchers or device watcher
                // start.
                DeviceList deviceListObj = new DeviceList(true, false, mServerLog);
                if (!File.Exists(Logging.GetDeviceListPath()))
                {
                    // Wait for a second or 2 in case user just physically connected backup device
                    Thread.Sleep(1500);

                    deviceListObj = new DeviceList(true, false, mServerLog);
                    if (!File.Exists(Logging.GetDeviceListPath()))
                    {
                        mServerLog.LogError(@"BackupServer: No device list was created.");
                        return;
                    }
                }
                // Jobs must be read before ConvertBackupJobItemsFromStringsToLetters maps their
                // stored item strings to the current drive letters.
                mBackupConfig.ReadBackupJobs(true);
                deviceListObj.ConvertBackupJobItemsFromStringsToLetters();
                // null when no backup device was found, otherwise that device's connection state.
                mTargetDevConnected = deviceListObj.mBackupDevice?.IsDeviceConnected;
            }
            catch (Exception deviceException)
            {
                mServerLog.LogError(@"BackupServer: Device list and jobs section exception error=" + deviceException.Message);
            }

            if (!mBackupConfig.ConfigFlashInstallerSoftware)
            {
                try
                {
                    // The file database is cleared on every start. The VhdList, the first
                    // SQLiteFiles and the reports object are only constructed here and not used
                    // further.
                    VhdList vhdListObj = new VhdList("", false, mServerLog);
                    SQLiteFiles sqlDb = new SQLiteFiles(mBackupConfig.ConfigCloningSoftware, mServerLog);
                    SQLiteReports sqlDbReports = new SQLiteReports(SqlDatabaseType.BackupReports, mServerLog);
                    sqlDb = new SQLiteFiles((SqlDatabaseType)SqlDatabaseType.File, mServerLog);
                    sqlDb.Clear();
                }
                catch (Exception sqlException)
                {
                    mServerLog.LogError(@"BackupServer: SQL section exception error=" + sqlException.Message);
                }
            }

            try
            {
                // Enable UWP store applications
                if (!mBackupConfig.ConfigFlashInstallerSoftware && OSVersionInfo.IsWin8 && !mBackupConfig.IsBackupDriveBooted)
                {
                    BackupUtil.EnableWindowsStore(true);
                }

                mBackupConfig.CreateExclusionList(true);

                if (!mBackupConfig.ConfigFlashInstallerSoftware)
                {
                    // File watching starts at boot only for the non-cloning build and only when
                    // not booted from the backup drive.
                    if (!mBackupConfig.ConfigCloningSoftware && !mBackupConfig.IsBackupDriveBooted)
                    {
                        WatchBackupJobs();
                    }

                    // The device watcher runs on its own thread so that waiting for Form1's window
                    // handle does not hold up the constructor.
                    Thread bootMonitor = new Thread(StartDeviceWatcher);
                    bootMonitor.Start();
                }
            }
            catch (Exception watcherException)
            {
                mServerLog.LogError(@"BackupServer: Watcher section exception error=" + watcherException.Message);
            }
        }

        // ---------------------------------------------------------------------------------------
        // MessageReceived: Handle message from the Server
        // ---------------------------------------------------------------------------------------
        public void MessageReceived(byte[] message)
        {
            // message[0] carries the MessageFlag and picks the branch; GetServerMessage decodes
            // the rest into a MessageStruct. Branches that start a thread return at once and reply
            // from that thread. This catch covers only the code running on the pipe thread itself,
            // not exceptions thrown inside started threads.
            try
            {
                if (message[0] == (byte)PipeServer.MessageFlag.OptionsMessage)
                {
                    mServerLog.LogText("OptionsMessageReceived=ToggleMonitoring");
                    Thread thrd = new Thread(() =>
                    {
                        try
                        {
                            // "/True" rebuilds every watcher from the current job list; any other
                            // text stops all of them.
                            if (GetServerMessage(message).message.Equals("/True"))
                            {
                                WatchBackupJobs();
                            }
                            else
                            {
                                StopWatcher();
                            }
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"MessageReceived: ToggleMonitoring exception error=" + comException.Message);
                        }
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.OptionsMessage1)
                {
                    mServerLog.LogText("OptionsMessageReceived=ToggleAutorun");
                    Thread thrd = new Thread(() =>
                    {
                        try
                        {
                            // The values go under HKEY_CURRENT_USER of the account the server runs
                            // as. Enabling writes NoDriveTypeAutorun 0, NoLowDiskSpaceChecks 0 and
                            // 1 for the three notification values; disabling writes 12, 1 and 0
                            // respectively.
                            string regPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
                            bool enableAutoplay = GetServerMessage(message).message.Equals("/True");
                            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutorun", enableAutoplay ? 0 : 12,Microsoft.Win32.RegistryValueKind.DWord);
                            Registry.SetValue(regPath, "NoLowDiskSpaceChecks", !enableAutoplay ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\Windows.System.Toast.AutoPlay", "Enabled", enableAutoplay ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\Windows.System.Toast.BdeUnlock", "Enabled", enableAutoplay ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Shell\USB", "NotifyOnUsbErrors", enableAutoplay ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"MessageReceived: ToggleAutorun exception error=" + comException.Message);
                        }
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.IsStartupBootMenu)
                {
                    mServerLog.LogText("OptionsMessageReceived=IsStartupBootMenu");
                    Thread thrd = new Thread(() =>
                    {
                        try
                        {
                            // The reply defaults to "0", meaning no menu was found or the name was
                            // empty. When the menu exists it is "1 /Legacy" or "1 /Standard". On
                            // XP the parameterless overload is used, so isLegacy stays true and
                            // the reply is "1 /Legacy".
                            PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                            bool isLegacy = true;
                            PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                            messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.IsStartupBootMenu1;
                            messageResponse.message = "0";
                            StartupBootMenu helper = new StartupBootMenu(menuParamsMessage.message);
                            if (menuParamsMessage.message != string.Empty)
                            {
                                if (!OSVersionInfo.IsWinXp32or64 ? helper.GetStartMenu(ref isLegacy) : helper.GetStartMenu())
                                {
                                    messageResponse.message = "1" + (isLegacy ? " /Legacy" : " /Standard");
                                }
                            }
                            else
                            {
                                mServerLog.LogError(@"MessageReceived: IsStartupBootMenu Empty application name");
                            }

                            mServicePipe.SendMessage(messageResponse);
                            mServerLog.LogText("SendMessage=IsStartupBootMenuDone");
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"MessageReceived: IsStartupBootMenu exception error=" + comException.Message);
                        }
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.CreateStartupBootMenu)
                {
                    mServerLog.LogText("OptionsMessageReceived=CreateStartupBootMenu");
                    Thread thrd = new Thread(() =>
                    {
                        try
                        {
                            PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                            // The offset 7 is the length of /DESC followed by a space and a quote,
                            // so the description runs to the next quote: /DESC "My Backup" yields
                            // My Backup. A message without /DESC makes Substring throw, which the
                            // catch below logs.
                            int indexDescriptionChar = menuParamsMessage.message.IndexOf("/DESC \"");
                            string menuDesc = menuParamsMessage.message.Substring(indexDescriptionChar + 7, menuParamsMessage.message.IndexOf("\"", indexDescriptionChar + 7) - indexDescriptionChar - 7);
                            string vhdPath = string.Empty;
                            // A /VHD switch with a quoted path selects the VHD constructor; the
                            // offset 6 skips /VHD, a space and the opening quote.
                            indexDescriptionChar = menuParamsMessage.message.IndexOf("/VHD \"");
                            if (indexDescriptionChar != -1)
                            {
                                vhdPath = menuParamsMessage.message.Substring(indexDescriptionChar + 6, menuParamsMessage.message.IndexOf("\"", indexDescriptionChar + 6) - indexDescriptionChar - 6);
                            }
                            bool isGPT = menuParamsMessage.message.IndexOf("/GPT") != -1;
                            StartupBootMenu helper = (vhdPath == string.Empty) ? new StartupBootMenu(menuDesc) : new StartupBootMenu(menuDesc, isGPT, vhdPath);
                            bool ret = helper.CreateStartMenu();
                            // For a VHD the result of CreateStartMenu is replaced by that of
                            // CreateVhdHostStartMenu, so the reply reflects only the host menu
                            // step.
                            if (vhdPath != string.Empty)
                            {
                                mServerLog.LogError(@"OptionsMessageReceived: " + vhdPath);
                                ret = helper.CreateVhdHostStartMenu(true);

                                if (ret)
                                {
                                    mServerLog.LogError(@"MessageReceived: CreateStartupBootMenu: Boot menu succesfully created -> " + vhdPath);
                                }
                                else
                                {
                                    mServerLog.LogError(@"MessageReceived: CreateStartupBootMenu: Boot menu creation failed -> " + vhdPath);
                                }
                            }
                            PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                            messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.CreateStartupBootMenu1;
                            // This reply uses "0" for success and "1" for failure, the opposite of
                            // the IsStartupBootMenu reply.
                            messageResponse.message = ret ? "0" : "1";

                            mServicePipe.SendMessage(messageResponse);
                            mServerLog.LogText("SendMessage=CreateStartupBootMenuDone");
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"MessageReceived: CreateStartupBootMenu Exception error=" + comException.Message);
                        }
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.RemoveStartupBootMenu)
                {
                    mServerLog.LogText("OptionsMessageReceived=RemoveStartupBootMenu");
                    Thread thrd = new Thread(() =>
                    {
                        // Unlike the branches above, this thread has no try, so an exception here
                        // ends the thread without sending RemoveStartupBootMenu1.
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        StartupBootMenu helper = new StartupBootMenu(menuParamsMessage.message);
                        bool ret = helper.RemoveStartMenu(true);

                        PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                        messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.RemoveStartupBootMenu1;
                        messageResponse.message = ret ? "0" : "1";
                        mServicePipe.SendMessage(messageResponse);
                        mServerLog.LogText("SendMessage=RemoveStartupBootMenuDone");
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ToggleLegacyBootMenu)
                {
                    mServerLog.LogText("OptionsMessageReceived=ToggleLegacyBootMenu");
                    Thread thrd = new Thread(() =>
                    {
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        // Any "/Legacy" in the message switches legacy display on; the description
                        // is cut out the same way as in CreateStartupBootMenu.
                        bool isLegacy = menuParamsMessage.message.Contains("/Legacy");

                        int indexDescriptionChar = menuParamsMessage.message.IndexOf("/DESC \"");
                        string menuDesc = menuParamsMessage.message.Substring(indexDescriptionChar + 7, menuParamsMessage.message.IndexOf("\"", indexDescriptionChar + 7) - indexDescriptionChar - 7);
                        StartupBootMenu helper = new StartupBootMenu(menuDesc);
                        bool ret = helper.ToggleLegacyMenuDisplay(isLegacy);
                        PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                        messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.ToggleLegacyBootMenu1;
                        messageResponse.message = ret ? "0" : "1";
                        mServicePipe.SendMessage(messageResponse);
                        mServerLog.LogText("SendMessage=ToggleLegacyBootMenuDone");
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.IsBootingBiosBootMenu)
                {
                    mServerLog.LogText("OptionsMessageReceived=IsBootingBiosBootMenu");
                    // This branch runs on the pipe thread. Substring(6) drops a six-character
                    // prefix in front of the description. The reply is "0" when a menu id was
                    // found and "1" otherwise.
                    string menuDesc = GetServerMessage(message).message.Substring(6);
                    mServerLog.LogText(@"IsBootingBiosBootMenu: MenuDesc=" + menuDesc);

                    bool isRegular = false;
                    StartupBootMenuWin8 helperW8 = new StartupBootMenuWin8(menuDesc);
                    string menuId = helperW8.GetStartMenuId(ref isRegular);

                    PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                    messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.IsBootingBiosBootMenu1;
                    messageResponse.message = (menuId != string.Empty) ? "0" : "1";
                    mServicePipe.SendMessage(messageResponse);
                    mServerLog.LogText("SendMessage=IsBootingBiosBootMenuDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.IsBootingSafeMode)
                {
                    mServerLog.LogText("OptionsMessageReceived=IsBootingSafeMode");
                    Thread thrd = new Thread(() =>
                    {
                        // Stays null when neither store yields an answer, and null is reported as
                        // "0" at the end.
                        bool? isSafeMode = null;

                        string menuDesc = String.Empty;
                        string targetSig = string.Empty;
                        string targetAccess = string.Empty;
                        uint diskNumber = 1;
                        string bcdePath = string.Empty;
                        string driveLetters = string.Empty;
                        int driveNumber = 0;
                        try
                        {
                            PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                            // The description sits between "/MENU " and " /TARGET "; the target
                            // signature is everything after "/TARGET ". For "/MENU Backup /TARGET
                            // 1234" this gives "Backup" and "1234".
                            int indexDescId = menuParamsMessage.message.IndexOf("/MENU ") + 6;
                            int indexDescLength = menuParamsMessage.message.IndexOf(" /TARGET ") - indexDescId;
                            menuDesc = menuParamsMessage.message.Substring(indexDescId, indexDescLength);

                            targetSig = menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/TARGET ") + 8);
                            mServerLog.LogText(@"IsBootingSafeMode: MenuDesc=" + menuDesc);
                            mServerLog.LogText(@"IsBootingSafeMode: TargetSig=" + targetSig);
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"IsBootingSafeMode: Get parameters exception error=" + comException.Message);
                        }

                        try
                        {
                            // First pass: bcdedit with no store lists the running system's store.
                            // The text from the description onward is searched, so a "safeboot"
                            // anywhere after the description, even in a later entry, counts as
                            // safe mode.
                            Process bcdeProcess = new Process();
                            bcdeProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            bcdeProcess.StartInfo.FileName = "BcdEdit";
                            bcdeProcess.StartInfo.UseShellExecute = false;
                            bcdeProcess.StartInfo.CreateNoWindow = true;
                            bcdeProcess.StartInfo.RedirectStandardOutput = true;
                            using (Process exeProcess = Process.Start(bcdeProcess.StartInfo))
                            {
                                using (StreamReader reader = exeProcess.StandardOutput)
                                {
                                    string result = reader.ReadToEnd();
                                    int indexBcd = result.IndexOf(menuDesc);
                                    if (indexBcd != -1)
                                    {
                                        string bcdString = result.Substring(indexBcd);
                                        isSafeMode = (bcdString.LastIndexOf("safeboot") != -1);
                                    }
                                }
                            }
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"IsBootingSafeMode: Issue 1st bcdedit call exception error=" + comException.Message);
                        }

                        // Second pass, only when the first did not find the description: the
                        // target disk's first partition is given a free letter so bcdedit can read
                        // that disk's own BCD store.
                        if (isSafeMode == null)
                        {
                            try
                            {
                                DeviceList deviceList = new DeviceList(false, mServerLog);
                                DeviceList.BackupDevice targetDevice = deviceList[targetSig];
                                targetAccess = targetDevice.accessString;
                                mServerLog.LogText(@"IsBootingSafeMode: TargetAccess=" + targetAccess);

                                string volumeString = string.Empty;
                                // volumeString collects the first character of every drive root,
                                // and the loop counts letters from D upward until one is free.
                                // With drives C, D and E, volumeString is "CDE", D and E count 2,
                                // and 'F' is chosen. When D to Z are all taken, driveNumber
                                // reaches 23 and indexing throws into the catch.
                                foreach (DriveInfo drive in DriveInfo.GetDrives())
                                {
                                    volumeString += drive.Name[0].ToString();
                                }

                                driveNumber = 0;
                                driveLetters = "DEFGHIJKLMNOPQRSTUVWXYZ";
                                foreach (var letter in driveLetters)
                                {
                                    if (!volumeString.Contains(letter))
                                        break;
                                    driveNumber++;
                                }

                                mServerLog.LogText(@"IsBootingSafeMode: Drive letter=" + driveLetters[driveNumber] + @":");
                            }
                            catch (Exception comException)
                            {
                                mServerLog.LogError(@"IsBootingSafeMode: Get drive letter exception error=" + comException.Message);
                            }

                            try
                            {
                                bcdePath = string.Empty;
                                // GET_DISK_NUMBER turns the target's access string into a disk
                                // number for the DiskPart script; the mounting steps run only when
                                // it does not return 55.
                                diskNumber = NativeMethods.GET_DISK_NUMBER(targetAccess);
                                if (diskNumber != 55)
                                {
                                    // For disk 2 and letter F the script reads "SELECT DISK 2",
                                    // "SELECT PART 1", "ASSIGN LETTER F". It is written to a
                                    // relative path, so it lands in the process's current
                                    // directory.
                                    string scriptText = string.Format("SELECT DISK {0}\r\nSELECT PART 1\r\nASSIGN LETTER {1}", diskNumber, driveLetters[driveNumber]);
                                    mServerLog.LogText(@"IsBootingSafeMode: SafeMode-DiskPart-LetterCreate.txt=" + scriptText);
                                    File.WriteAllText(@"SafeMode-DiskPart-LetterCreate.txt", scriptText);

                                    Process diskPartProcess = new Process()
                                    {
                                        StartInfo =
                                        {
                                            WindowStyle = ProcessWindowStyle.Hidden,
                                            FileName = "DiskPart",
                                            Arguments = "/s \"SafeMode-DiskPart-LetterCreate.txt\"",
                                            UseShellExecute = false,
                                            CreateNoWindow = true
                                        }
                                    };
                                    diskPartProcess.Start();
                                    diskPartProcess.WaitForExit();

                                    // A BIOS layout keeps the store under \BOOT and a UEFI layout
                                    // under \EFI\Microsoft\BOOT. When neither exists, the throw
                                    // jumps to the outer catch, skipping both the bcdedit call and
                                    // the removal of the letter.
                                    bcdePath = driveLetters[driveNumber] + @":\BOOT";
                                    if(!Directory.Exists(bcdePath))
                                    {
                                        bcdePath = driveLetters[driveNumber] + @":\EFI\Microsoft\BOOT";
                                        if (!Directory.Exists(bcdePath))
                                        {
                                            throw new InvalidOperationException("Unable to locate BCD path!");
                                        }
                                    }
                                    bcdePath += "\\BCD";

                                    mServerLog.LogText(@"IsBootingSafeMode: BCD path=" + bcdePath);
                                    try
                                    {
                                        Process bcdeProcess = new Process();
                                        bcdeProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                        bcdeProcess.StartInfo.FileName = "BcdEdit";
                                        bcdeProcess.StartInfo.Arguments = String.Format(@"/store {0}", bcdePath);
                                        bcdeProcess.StartInfo.UseShellExecute = false;
                                        bcdeProcess.StartInfo.CreateNoWindow = true;
                                        bcdeProcess.StartInfo.RedirectStandardOutput = true;
                                        using (Process exeProcess = Process.Start(bcdeProcess.StartInfo))
                                        {
                                            using (StreamReader reader = exeProcess.StandardOutput)
                                            {
                                                string result = reader.ReadToEnd();
                                                // In this store any "safeboot" at all counts,
                                                // without matching the description.
                                                isSafeMode = (result.IndexOf("safeboot") != -1);
                                            }
                                        }
                                    }
                                    catch (Exception comException)
                                    {
                                        mServerLog.LogError(@"IsBootingSafeMode: Issue 2nd bcdedit command exception error=" + comException.Message);
                                    }

                                    try
                                    {
                                        // The letter is removed again in its own try, so a failed
                                        // bcdedit call above still leads to this cleanup.
                                        scriptText = string.Format("SELECT DISK {0}\r\nSELECT PART 1\r\nREMOVE LETTER={1}:", diskNumber, driveLetters[driveNumber]);
                                        mServerLog.LogText(@"IsBootingSafeMode: SafeMode-DiskPart-LetterRemove.txt=" + scriptText);
                                        File.WriteAllText(@"SafeMode-DiskPart-LetterRemove.txt", scriptText);

                                        diskPartProcess = new Process()
                                        {
                                            StartInfo =
                                            {
                                                WindowStyle = ProcessWindowStyle.Hidden,
                                                FileName = "DiskPart",
                                                Arguments = "/s \"SafeMode-DiskPart-LetterRemove.txt\"",
                                                UseShellExecute = false,
                                                CreateNoWindow = true
                                            }
                                        };
                                        diskPartProcess.Start();
                                        diskPartProcess.WaitForExit();
                                    }
                                    catch (Exception comException)
                                    {
                                        mServerLog.LogError(@"IsBootingSafeMode: Issue 2nd diskpart command exception error=" + comException.Message);
                                    }
                                }
                            }
                            catch (Exception comException)
                            {
                                mServerLog.LogError(@"IsBootingSafeMode: Exception error=" + comException.Message);
                            }
                        }

                        PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                        messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.IsBootingSafeMode1;
                        // Only a definite true is reported as "1"; false and null both become "0".
                        messageResponse.message = (isSafeMode == true) ? "1" : "0";
                        mServicePipe.SendMessage(messageResponse);
                        mServerLog.LogText("SendMessage=IsBootingSafeModeDone");
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ToggleSafeMode)
                {
                    mServerLog.LogText("OptionsMessageReceived=ToggleSafeMode");
                    // Runs synchronously on the pipe thread, so the pipe waits for all bcdedit and
                    // DiskPart calls. The reply is "0" on success and "1" on failure.
                    bool ret = ToggleSafeMode(GetServerMessage(message).message);

                    PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                    messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.ToggleSafeMode1;
                    messageResponse.message = ret ? "0" : "1";
                    mServicePipe.SendMessage(messageResponse);
                    mServerLog.LogText("SendMessage=ToggleSafeModeDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ToggleLogging)
                {
                    mServerLog.LogText("OptionsMessageReceived=ToggleLogging");
                    // Only the exact text "1" turns detailed logging on. The state is stored in
                    // ConfigVerbosity, and the reply echoes the new value.
                    Logging.IsDetailedLogging = GetServerMessage(message).message=="1" ? true:false;
                    mBackupConfig.ConfigVerbosity = Logging.IsDetailedLogging;
                    PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                    messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.ToggleLogging1;
                    messageResponse.message = Logging.IsDetailedLogging ? "1" : "0";
                    mServicePipe.SendMessage(messageResponse);
                    mServerLog.LogText("SendMessage=ToggleLoggingDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.RollbackDriver)
                {
                    mServerLog.LogText(@"MessageReceived=RollbackDriver");
                    Thread thrd = new Thread(() =>
                    {
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        // The client's device instance id is converted to the form the native
                        // rollback expects. The reply carries no result, only the completion flag.
                        string deviceId = DeviceList.ConvertDeviceInstanceId(menuParamsMessage.message);
                        NativeMethods.ROLLBACK_DEVICE_DRIVER(deviceId, mBackupConfig.ConfigSettings);

                        PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                        messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.RollbackDriver1;
                        messageResponse.message = string.Empty;
                        mServicePipe.SendMessage(messageResponse);
                        mServerLog.LogText(@"SendMessage=RollbackDriverDone");
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ProgessUpdate)
                {
                    mServerLog.LogText(@"MessageReceived=ProgessUpdate");
                    // The client's bytes are read as a ProgressStruct and sent straight back out
                    // through the pipe, so progress from one client is relayed rather than
                    // answered. The message must be at least as long as the struct, or
                    // Marshal.Copy throws.
                    PipeServer.ProgressStruct ps;

                    int progressSize = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
                    IntPtr i = Marshal.AllocHGlobal(progressSize);
                    Marshal.Copy(message, 0, i, progressSize);
                    ps = (PipeServer.ProgressStruct)Marshal.PtrToStructure(i, typeof(PipeServer.ProgressStruct));
                    Marshal.FreeHGlobal(i);
                    mServicePipe.SendMessage(ps);
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ProgessUpdateResponse)
                {
                    mServerLog.LogText(@"MessageReceived=ProgessUpdateResponse");
                    // Releases one callback waiting in PartitionDevicePrgCallback or
                    // PartitionDeviceMsgCallback.
                    mProgressLock.Set();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.InstallRemovableMediaDriver)
                {
                    mServerLog.LogText(@"MessageReceived=InstallRemovableMediaDriver");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    // Returns at once; the install, retry and reply happen on the thread started
                    // by InstallRemovableMediaDriver.
                    InstallRemovableMediaDriver(menuParamsMessage.message, false);
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.CreateSchedule)
                {
                    mServerLog.LogText(@"MessageReceived=CreateSchedule");
                    // The switches are found by substring search and tested in this order:
                    // /DRIVERREBOOT first, which sends no reply, then /U to rebuild one job's
                    // schedule, then /R to remove it. The 36 characters after "/GUID " must be a
                    // hyphenated GUID. An exception becomes the reply text in place of "OK".
                    bool sendReply = true;
                    PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                    messageResponse.message = "OK";
                    try
                    {
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        BackupScheduler sched = new BackupScheduler();
                        if (menuParamsMessage.message.IndexOf("/DRIVERREBOOT") != -1)
                        {
                            sendReply = false;
                            if (menuParamsMessage.message.IndexOf("/DEL") != -1)
                            {
                                sched.RemoveDriverRebootSchedule();
                            }
                            else
                            {
                                sched.CreateDriverRebootSchedule();
                            }
                        }
                        else if (menuParamsMessage.message.IndexOf("/U") != -1)
                        {
                            // The jobs are re-read before the schedule is recreated so that the
                            // new schedule uses the job's saved settings.
                            mBackupConfig.ReadBackupJobs(true);
                            Guid guid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                            sched.RemoveBackupJobSchedule(guid, true);
                            sched.CreateBackupJobSchedule(guid);
                        }
                        else if (menuParamsMessage.message.IndexOf("/R") != -1)
                        {
                            Guid guid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                            sched.RemoveBackupJobSchedule(guid, true);
                        }
                    }
                    catch (Exception comException)
                    {
                        messageResponse.message = comException.Message;
                    }

                    if (sendReply)
                    {
                        messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.CreateSchedule1;
                        mServicePipe.SendMessage(messageResponse);
                        mServerLog.LogText(@"SendMessage=ScheduleCreated - " + messageResponse.message);
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.UpdateBackupJobFromExtList)
                {
                    mServerLog.LogText(@"MessageReceived=UpdateBackupJobsFromExtList");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    Guid guid = Guid.Empty;
                    // The GUID is optional here; without it only the job list is re-read and
                    // watchers restarted.
                    if (menuParamsMessage.message.IndexOf("/GUID ") != -1)
                    {
                        guid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                    }
                    bool readJobListOnly = menuParamsMessage.message.IndexOf("/READJOBLISTONLY") != -1;
                    bool purgeSchedule = menuParamsMessage.message.IndexOf("/PURGE") != -1;
                    // A purge with a GUID removes every queued SQL item of that job and its
                    // scheduled task before the job list is re-read.
                    if (purgeSchedule && guid != Guid.Empty)
                    {
                            SQLiteFiles files = new SQLiteFiles(false, mServerLog);
                            files.PurgeSqlItemsInJob(guid, SqlDatabaseType.All);
                            BackupScheduler bs = new BackupScheduler();
                            bs.RemoveBackupJobSchedule(guid, true);
                    }
                    mBackupConfig.ReadBackupJobs(true);
                    // Read-only refresh: after re-reading and mapping letters, watchers restart
                    // and the method returns without the steps below.
                    if (readJobListOnly)
                    {
                        DeviceList deviceList = new DeviceList(true, mServerLog);
                        deviceList.ConvertBackupJobItemsFromStringsToLetters();
                        WatchBackupJobs();
                        return;
                    }
                    else if (!purgeSchedule)
                    {
                        // For a system backup job the jobs are read a second time after building
                        // the device list, before letters are mapped.
                        bool isSystem = false;
                        if (mBackupConfig[guid].Schedule.IsSystemBackup)
                        {
                            isSystem = true;
                        }
                        DeviceList deviceList = new DeviceList(false, mServerLog);
                        if (isSystem)
                        {
                            mBackupConfig.ReadBackupJobs(true);
                        }
                        deviceList.ConvertBackupJobItemsFromStringsToLetters();
                    }
                    else
                    {
                        // After a purge, when no system job is left, the selected backup device is
                        // dropped and the connection state reset to unknown.
                        if (mBackupConfig.mSysJobGuid == Guid.Empty)
                        {
                            DeviceList deviceList = new DeviceList(false, mServerLog);
                            deviceList.RemoveSelectedDevice();
                            mTargetDevConnected = null;
                        }
                    }
                    WatchBackupJobs();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.IsDataVaultCreated)
                {
                    mServerLog.LogText(@"MessageReceived=IsDataVaultCreated");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    // The source is taken after "/SRC " with length IndexOf("/TRG ") - 6, which
                    // matches only when "/SRC " starts the message. For "/SRC C:\ /TRG D:\" the
                    // length is 9 - 6 = 3, giving "C:\", and the target is "D:\".
                    string sourceString = menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/SRC ") + 5, menuParamsMessage.message.IndexOf("/TRG ") - 6);
                    string destString = menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/TRG ") + 5);
                    // The reply is the native result printed as a number, reusing the decoded
                    // message with the id changed.
                    menuParamsMessage.message = NativeMethods.IS_DATA_VAULT(sourceString, destString).ToString();
                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.IsDataVaultCreated1;
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=IsDataVaultCreatedDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.DefaultPartitions)
                {
                    mServerLog.LogText(@"MessageReceived=DefaultPartitions");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    Guid guid = Guid.Empty;
                    if (menuParamsMessage.message.IndexOf("/GUID ") != -1)
                    {
                        guid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                    }
                    bool isExtraDrive = menuParamsMessage.message.IndexOf("/EXTRA") != -1;

                    int index = -1;
                    string vhdPath = string.Empty;
                    if (menuParamsMessage.message.IndexOf("/VHDPATH ") != -1)
                    {
                        index = menuParamsMessage.message.IndexOf("/VHDPATH \"");
                        // The offset 10 skips "/VHDPATH", a space and the opening quote; the path
                        // ends at the next quote.
                        vhdPath = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                    }

                    // The exclusion text begins at "/EXC " itself, switch included, and ends one
                    // character before "/X-EXC". For "/EXC abc /X-EXC" this gives "/EXC abc".
                    string excList = menuParamsMessage.message.IndexOf("/EXC ") == -1 ? string.Empty : menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/EXC "), menuParamsMessage.message.IndexOf("/X-EXC") - menuParamsMessage.message.IndexOf("/EXC ") - 1);
                    bool isTrailer = menuParamsMessage.message.IndexOf("/TRAILING") != -1;
                    bool isVhdRestore = menuParamsMessage.message.IndexOf("/VHDRESTORE ") > -1;
                    DeviceList deviceList = new DeviceList(true, true, DiskConvert ? "Convert" : vhdPath, isVhdRestore, mServerLog);
                    // Everything after "/VHD " is parsed as hex, so this switch must come last:
                    // "/VHD 1F4" gives 500. Without it capacityMB is 0 and no VHD device is added.
                    ulong capacityMB = menuParamsMessage.message.IndexOf("/VHD ") == -1 ? 0 : Convert.ToUInt64(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/VHD ") + 5), 16);

                    //For vhd creation, it is not present and need to be added
                    if (capacityMB != 0)
                    {
                        deviceList.AddVhdDevice(capacityMB);
                    }

                    // A "/SRC" switch clears the destination signature before partitioning.
                    if (menuParamsMessage.message.IndexOf("/SRC") != -1)
                    {
                        deviceList.mDstSignature = string.Empty;
                    }

                    mTargetDevConnected = deviceList.mBackupDevice == null ? (bool?)null : (deviceList.mBackupDevice.IsDeviceConnected || capacityMB > 0);

                    mBackupConfig.ReadBackupJobs(true);
                    uint pret = NativeMethods.ERROR_FAILED;
                    ScheduledBackup sbFull = new ScheduledBackup();
                    // Partitioning runs synchronously on the pipe thread; only the reply is sent
                    // from a new thread. A return of 1202 is passed back to the client as
                    // "/NEWSIG", anything else as an empty message.
                    pret = sbFull.PartitionAndFormatDevice(guid, deviceList, excList, isTrailer, isExtraDrive);

                    Thread thrd = new Thread(() =>
                    {
                        menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.DefaultPartitions1;
                        menuParamsMessage.message = (pret == 1202) ? "/NEWSIG" : string.Empty;
                        mServicePipe.SendMessage(menuParamsMessage);
                        mServerLog.LogText(@"SendMessage=DefaultPartitionsDone");
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.UpdateVhdStatus)
                {
                    mServerLog.LogText(@"MessageReceived=UpdateVhdStatus");
                    string responseMsg = "0";
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    try
                    {
                        Guid guid = Guid.Empty;
                        if (menuParamsMessage.message.IndexOf("/GUID ") != -1)
                        {
                            guid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                        }
                        // 2 is the default and only queries the device state; "/UNLOCK" selects 0
                        // and "/LOCK" selects 1. These are the same three modes
                        // UpdateDisabledDevice uses.
                        uint disableDeviceState = 2;
                        if (menuParamsMessage.message.IndexOf("/UNLOCK") != -1)
                        {
                            disableDeviceState = 0;
                        }
                        else if (menuParamsMessage.message.IndexOf("/LOCK") != -1)
                        {
                            disableDeviceState = 1;
                        }

                        string volumesOpenMsg = string.Empty;
                        int index = menuParamsMessage.message.IndexOf("/VHDPATH \"");
                        if (index != -1)
                        {
                            volumesOpenMsg = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                        }

                        DeviceList deviceList = new DeviceList(false, mServerLog);
                        if (deviceList.mBackupDevice != null)
                        {
                            bool protectionLocked = false;
                            string volumeString = string.Empty;
                            // The BitLocker result only raises flags in the configuration:
                            // NotFound and Available set BitLockerSupported, Enabled and Locked
                            // set their flags to true. NotAvailable and unknown values change
                            // nothing, and no flag is cleared here.
                            switch (new EncryptionEngineAccess().GetDeviceStatus(deviceList.mBackupDevice.driveLetters, ref volumeString, ref protectionLocked))
                            {
                                case BackupConfig.BitLockerStatus.NotAvailable:
                                    break;
                                case BackupConfig.BitLockerStatus.NotFound:
                                    mBackupConfig.BitLockerSupported = false;
                                    break;
                                case BackupConfig.BitLockerStatus.Available:
                                    mBackupConfig.BitLockerSupported = true;
                                    break;
                                case BackupConfig.BitLockerStatus.Enabled:
                                    mBackupConfig.BitLockerEnabled = true;
                                    break;
                                case BackupConfig.BitLockerStatus.Locked:
                                    mBackupConfig.BitLockerLocked = true;
                                    break;
                                default:
                                    break;
                            }
                        }

                        mBackupConfig.ReadBackupJobs(true);
                        deviceList.ConvertBackupJobItemsFromStringsToLetters();

                        if (guid != Guid.Empty && mBackupConfig[guid] != null)
                        {
                            string deviceId = string.Empty;
                            string altId = string.Empty;
                            string volumeString = string.Empty;
                            string volumesOpen = string.Empty;
                            // The device is chosen in this order: the VHD host of a VHD system job
                            // that has a VHD signature, then the job's target when known and its
                            // access string isn't "0", then the current backup device, for which
                            // no drive letters are taken. "0" serves as the marker for a missing
                            // value.
                            if (mBackupConfig[guid].Schedule.IsVhdSystemBackup && mBackupConfig[guid].vhdSigniture != "0" && deviceList[mBackupConfig[guid].VhdHost] != null)
                            {
                                deviceId = deviceList[mBackupConfig[guid].VhdHost].deviceSignature;
                                altId = deviceList[mBackupConfig[guid].VhdHost].alternateString;
                                volumeString = deviceList[mBackupConfig[guid].VhdHost].accessString;
                                volumesOpen = deviceList[mBackupConfig[guid].VhdHost].driveLetters;
                            }
                            else if (mBackupConfig[guid].targetSigniture != "0" && deviceList[mBackupConfig[guid].targetSigniture] != null && deviceList[mBackupConfig[guid].targetSigniture].accessString != "0")
                            {
                                deviceId = deviceList[mBackupConfig[guid].targetSigniture].deviceSignature;
                                altId = deviceList[mBackupConfig[guid].targetSigniture].alternateString;
                                volumeString = deviceList[mBackupConfig[guid].targetSigniture].accessString;
                                volumesOpen = deviceList[mBackupConfig[guid].targetSigniture].driveLetters;
                            }
                            else if (deviceList.mBackupDevice != null)
                            {
                                deviceId = deviceList.mBackupDevice.deviceSignature;
                                altId = deviceList.mBackupDevice.alternateString;
                                volumeString = deviceList.mBackupDevice.accessString;
                            }

                            // Nothing is changed without an alternate id. A native result of 1
                            // gives the reply "1". For lock and unlock the device's disableDevice
                            // value and protected state are updated to match.
                            if (altId != string.Empty)
                            {
                                if (NativeMethods.DISABLE_HOST_DEVICE_ACCESS(disableDeviceState, volumeString, altId) == 1)
                                {
                                    responseMsg = "1";
                                }
                                if (disableDeviceState != 2)
                                {
                                    deviceList[deviceId].disableDevice = disableDeviceState == 0 ? 0u : 1u;
                                    deviceList.SetProtectedDevice(volumeString, disableDeviceState == 1);
                                }
                            }
                        }
                        // A VhdList is rebuilt from the quoted /VHDPATH text, even when no job
                        // matched.
                        VhdList vhdListObj = new VhdList(volumesOpenMsg, false, mServerLog);
                    }
                    catch (Exception volumewatcherException)
                    {
                        mServerLog.LogError(@"MessageReceived: UpdateVhdStatus -> Exception error=" + volumewatcherException.Message);
                    }

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.UpdateVhdStatus1;
                    menuParamsMessage.message = responseMsg;
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=UpdateVhdStatusDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.CreateVhd)
                {
                    mServerLog.LogText(@"MessageReceived=CreateVhd");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    // "/C " must be followed by exactly 16 hex digits, and the value is multiplied
                    // by 512 before it is passed on. For "0000000000100000" that is 1,048,576 ×
                    // 512 = 536,870,912. "/GUID" is required here, or the Guid constructor throws.
                    UInt64 vhdCapacity = Convert.ToUInt64(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/C ") + 3, 16), 16);
                    bool isGpt = menuParamsMessage.message.IndexOf("/X") != -1;
                    bool isPurge = menuParamsMessage.message.IndexOf("/DEL") != -1;
                    bool isSched = menuParamsMessage.message.IndexOf("/SCHED") != -1;
                    Guid jobGuid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                    string vhdName = string.Empty;
                    // The name, root and path each use the form /N "…", /R "…" or /P "…". The
                    // offset 4 skips the switch, the space and the opening quote, and each part
                    // stays empty when its switch is missing.
                    int index = menuParamsMessage.message.IndexOf("/N \"");
                    if (index != -1)
                    {
                        vhdName = menuParamsMessage.message.Substring(index + 4, menuParamsMessage.message.IndexOf("\"", index + 4) - index - 4);
                    }
                    string vhdRoot = string.Empty;
                    index = menuParamsMessage.message.IndexOf("/R \"");
                    if (index != -1)
                    {
                        vhdRoot = menuParamsMessage.message.Substring(index + 4, menuParamsMessage.message.IndexOf("\"", index + 4) - index - 4);
                    }
                    string vhdPath = string.Empty;
                    index = menuParamsMessage.message.IndexOf("/P \"");
                    if (index != -1)
                    {
                        vhdPath = menuParamsMessage.message.Substring(index + 4, menuParamsMessage.message.IndexOf("\"", index + 4) - index - 4);
                    }

                    VhdAccess sbVhd = new VhdAccess();
                    // Creation and attachment run on a new thread, and this branch sends no reply
                    // of its own.
                    Thread thrd = new Thread(() =>
                    {
                        sbVhd.CreateAndAttachVhd(jobGuid, vhdRoot, vhdPath, vhdName, vhdCapacity * 512, isGpt, isPurge, isSched);
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.AttachVhd)
                {
                    mServerLog.LogText(@"MessageReceived=AttachVhd");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    bool vhdRestore = menuParamsMessage.message.IndexOf("/RESTORE") != -1;
                    string vhdPath = string.Empty;
                    int index = menuParamsMessage.message.IndexOf("/VHDPATH \"");
                    if (index != -1)
                    {
                        vhdPath = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                    }
                    // The attach is started only for an existing file; otherwise the request is
                    // only logged and no reply is sent.
                    if (File.Exists(vhdPath))
                    {
                        VhdAccess sbVhd = new VhdAccess();
                        Thread thrd = new Thread(() =>
                        {
                            sbVhd.AttachVhd(vhdPath, vhdRestore);
                        });
                        thrd.Start();
                    }
                    else
                    {
                        mServerLog.LogError(@"MessageReceived=AttachVhd -> VHD not found!");
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.DetachVhd)
                {
                    mServerLog.LogText(@"MessageReceived=DetachVhd");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    bool vhdRestore = menuParamsMessage.message.IndexOf("/RESTORE") != -1;
                    bool vhdDel = menuParamsMessage.message.IndexOf("/DEL") != -1;
                    string vhdPath = string.Empty;
                    int index = menuParamsMessage.message.IndexOf("/VHDPATH \"");
                    if (index != -1)
                    {
                        vhdPath = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                    }

                    // When VhdAccess cannot be constructed, the error is logged and the message is
                    // dropped without a reply.
                    VhdAccess sbVhd = null;
                    try
                    {
                        sbVhd = new VhdAccess();
                    }
                    catch (Exception ex)
                    {
                        mServerLog.LogError(@"MessageReceived=DetachVhd -> Exception error=" + ex.Message);
                        return;
                    }
                    Thread thrd = new Thread(() =>
                    {
                        sbVhd.DetachVhd(vhdPath, vhdDel);
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.CheckForOpenHandles)
                {
                    bool isDriveOpen = false;
                    string fileNames = string.Empty;
                    string driveLetters = string.Empty;
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    try
                    {
                        // "/D " is followed by the drive letters to test, which end at " /P ";
                        // everything after "/P " is echoed back unchanged. For "/D EF /P XY" the
                        // letters are "EF" and the echoed part is "XY".
                        string letters = (menuParamsMessage.message.IndexOf("/D ") == -1) ? string.Empty : menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/D ") + 3);
                        if (letters.IndexOf("/P ") != -1)
                        {
                            letters = letters.Substring(0, letters.IndexOf(@" /P "));
                        }

                        driveLetters = (menuParamsMessage.message.IndexOf("/P ") == -1) ? string.Empty : menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/P ") + 3);

                        mServerLog.LogText(@"SendMessage=CheckForOpenHandles -> letters=" + letters);
                        if (!string.IsNullOrEmpty(letters))
                        {
                            // Letters are tested in order and the loop stops at the first drive
                            // with open handles, so fileNames lists files of that drive only.
                            foreach (char letter in letters)
                            {
                                if (letter != ' ')
                                {
                                    mServerLog.LogError(@"DisableDriveAccessDone -> " + letter + @":\");
                                    isDriveOpen = BackupUtil.IsOpenHandlesOnDrive(letter + @":\", ref fileNames);
                                    if (isDriveOpen)
                                    {
                                        mServerLog.LogError(@"DisableDriveAccessDone success-> " + fileNames);
                                        break;
                                    }
                                    mServerLog.LogError(@"DisableDriveAccessDone failure");
                                }
                            }
                        }
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: CheckForOpenHandles -> Exception error=" + comException.Message);
                    }

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.CheckForOpenHandles1;
                    // The reply has the form "YES /P XY /O <files>" or "NO /P XY /O ", which lets
                    // the client match it to its request.
                    menuParamsMessage.message = (isDriveOpen ? "YES" : "NO") + " /P " + driveLetters + " /O " + fileNames;
                    mServicePipe.SendMessage(menuParamsMessage);

                    mServerLog.LogText("SendMessage=CheckForOpenHandlesDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.TargetStatus)
                {
                    DeviceList deviceList = null;
                    DeviceList.BackupDevice deviceBackup = null;
                    UInt32 unlockValue = UInt32.MaxValue;
                    try
                    {
                        mServerLog.LogText(@"MessageReceived=TargetStatus");
                        // The device watcher is off while the target's state changes, and every
                        // exit path below starts it again.
                        StopDeviceWatcher();
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        string targetSig = (menuParamsMessage.message.IndexOf("/D ") == -1) ? string.Empty : menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/D ") + 3);
                        mServerLog.LogText(@"MessageReceived: TargetStatus -> device signature=" + targetSig);

                        // The cached device list is tried first. Only when the signature isn't in
                        // it is the list rebuilt, and if it is still unknown the reply is "-1".
                        deviceList = new DeviceList(false, mServerLog);
                        deviceBackup = deviceList[targetSig];
                        if (deviceBackup == null)
                        {
                            deviceList = new DeviceList(true, false, mServerLog);
                            deviceBackup = deviceList[targetSig];
                            if (deviceBackup == null)
                            {
                                menuParamsMessage = new PipeServer.MessageStruct();
                                menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.TargetStatus1;
                                menuParamsMessage.message = "-1";
                                mServicePipe.SendMessage(menuParamsMessage);
                                mServerLog.LogText(@"SendMessage=TargetStatusDone");
                                StartDeviceWatcher();
                                return;
                            }
                        }

                        // The single character after "/L " is the mode passed on: 0 shows the
                        // drive, 1 hides it and 2 only queries it. UpdateDisabledDevice blocks
                        // until the native call finishes and sends the TargetStatus1 reply itself.
                        unlockValue = Convert.ToUInt32(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/L ") + 3, 1));
                        mServerLog.LogText(@"MessageReceived: TargetStatus -> unlock value=" + unlockValue.ToString());
                        mServerLog.LogText(@"MessageReceived: TargetStatus -> accessString=" + deviceBackup.accessString);
                        mServerLog.LogText(@"MessageReceived: TargetStatus -> alternateString=" + deviceBackup.alternateString);

                        UpdateDisabledDevice(deviceBackup.accessString, deviceBackup.alternateString, unlockValue, true);
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: TargetStatus -> Exception error=" + comException.Message);
                        StartDeviceWatcher();
                        return;
                    }

                    try
                    {
                        // With BitLocker on and a system job present, unlocking (mode 0) also
                        // unlocks the target volumes. The stored password is decrypted with the
                        // assembly's company name, and after a 500 ms pause the lock flag is
                        // re-read from the device.
                        if (mBackupConfig.BitLockerEnabled)
                        {
                            mBackupConfig.ReadBackupJobs(true);
                            Guid guid = mBackupConfig.mSysJobGuid;
                            if (guid != Guid.Empty)
                            {
                                string targetVolumes = deviceList[mBackupConfig[guid]?.targetSigniture]?.driveLetters;
                                if (unlockValue == 0 && !string.IsNullOrEmpty(targetVolumes) && !string.IsNullOrEmpty(deviceBackup.bitlockerString))
                                {
                                    int retValue = 0;
                                    string certName = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
                                    string password = AESThenHMAC.SimpleDecryptWithPassword(deviceBackup.bitlockerString, certName, retValue);
                                    new EncryptionEngineAccess().UnlockBackupDeviceVolumes(targetVolumes, password);

                                    bool protectionLocked = false;
                                    string volumeString = string.Empty;
                                    Thread.Sleep(500);
                                    mBackupConfig.BitLockerLocked = (new EncryptionEngineAccess().GetDeviceStatus(targetVolumes, ref volumeString, ref protectionLocked) == BackupConfig.BitLockerStatus.Locked);
                                }
                            }
                        }

                        StartDeviceWatcher();
                        // After the watcher restarts, the device list is rebuilt so it reflects
                        // the new visibility of the target.
                        deviceList.BuildDeviceList(true, true, mServerLog);
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: TargetStatus -> Bitlocker exception error=" + comException.Message);
                    }

                }
                else if (message[0] == (byte)PipeServer.MessageFlag.DisableDriveAccess)
                {
                    mServerLog.LogText(@"SendMessage=DisableDriveAccess");
                    // Honoured only in the secure boot build; other builds neither act nor reply.
                    if (mBackupConfig.ConfigSecureBootSoftware)
                    {
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        // A message starting with "/DISABLE" gives flag 1; anything else
                        // re-enables access. Disabling looks the device up by id and stores its
                        // letters in SecureInternalLetters so that a later enable can reuse them.
                        // When no device or no letters are found, the branch returns without a
                        // reply.
                        uint trueFalseFlag = (uint)(menuParamsMessage.message.StartsWith("/DISABLE") ? 1 : 0);
                        string deviceId = menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/SIG ") + 5);
                        string internalLetters = string.Empty;
                        if (trueFalseFlag == 1)
                        {
                            DeviceList deviceList = new DeviceList(true, true, mServerLog);
                            DeviceList.BackupDevice device = deviceList.mDeviceIdLookup[deviceId];
                            if (device == null)
                            {
                                return;
                            }

                            internalLetters = device.driveLetters;
                            mBackupConfig.SecureInternalLetters = internalLetters;
                        }
                        else
                        {
                            internalLetters = mBackupConfig.SecureInternalLetters;
                        }

                        if (internalLetters == string.Empty)
                        {
                            return;
                        }
                        uint result = NativeMethods.DISABLE_DRIVE_ACCESS(trueFalseFlag, deviceId, internalLetters);
                        menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.DisableDriveAccess1;
                        menuParamsMessage.message = (result == 0) ? "OK" : "ERROR";
                        mServicePipe.SendMessage(menuParamsMessage);
                        mServerLog.LogText(@"SendMessage=DisableDriveAccessDone");
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptBackupVolumes)
                {
                    mServerLog.LogText(@"MessageReceived=EncryptBackupVolumes");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    string password = string.Empty;
                    int index = menuParamsMessage.message.IndexOf("/ENCPASS \"");
                    if (index != -1)
                    {
                        password = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                    }
                    string numPath = string.Empty;
                    index = menuParamsMessage.message.IndexOf("/ENCPATH \"");
                    if (index != -1)
                    {
                        numPath = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                    }
                    // "/ENCLEVL" has 8 characters, so index + 9 skips one separator and lands on a
                    // single digit: '2' - '0' gives level 2. For "/ENCAUTO " the character at + 9
                    // turns auto-unlock off only when it is '0'.
                    uint encLevel = Convert.ToUInt32(menuParamsMessage.message[menuParamsMessage.message.IndexOf("/ENCLEVL") + 9] - '0');
                    bool encAutoUnlock = menuParamsMessage.message[menuParamsMessage.message.IndexOf("/ENCAUTO ") + 9] != '0';

                    DeviceList deviceList = new DeviceList(false, mServerLog);
                    bool bret = false;
                    if (deviceList.mBackupDevice != null)
                    {
                        // Without a backup device nothing is encrypted and the reply is "0".
                        bret = new EncryptionEngineAccess(mServicePipe).EncryptBackupDeviceVolumes(deviceList.mBackupDevice.driveLetters, password, numPath, encLevel, encAutoUnlock, false);
                    }

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptBackupVolumes1;
                    menuParamsMessage.message = bret ? "1" : "0";
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=EncryptBackupVolumesDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptGetDeviceStatus)
                {
                    mServerLog.LogText(@"MessageReceived=EncryptGetDeviceStatus");
                    DeviceList deviceList = new DeviceList(false, mServerLog);
                    string hideDrive = "0";
                    // Mode 2 only asks whether the backup device is hidden. A hidden device is
                    // reported as NotFound without querying BitLocker, and with no device at all
                    // the configured status is used.
                    if (deviceList.mBackupDevice != null && NativeMethods.DISABLE_HOST_DEVICE_ACCESS(2, string.Empty, deviceList.mBackupDevice.alternateString) == 1)
                    {
                        hideDrive = "1";
                    }

                    int retValue = (int)BackupConfig.BitLockerStatus.NotFound;
                    bool protectionLocked = false;
                    string volumeString = string.Empty;
                    if (hideDrive == "0")
                    {
                        if (deviceList.mBackupDevice != null)
                        {
                            retValue = (int)new EncryptionEngineAccess().GetDeviceStatus(deviceList.mBackupDevice.driveLetters, ref volumeString, ref protectionLocked);
                        }
                        else
                        {
                            retValue = (int)mBackupConfig.ConfigBitLockerStatus;
                        }
                    }
                    PipeServer.MessageStruct menuParamsMessage = new PipeServer.MessageStruct();
                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptGetDeviceStatus1;
                    // The reply has the form "<status> <0|1> <volumes>", with the status as its
                    // enum number, the protection-locked flag, and the volume string from the
                    // engine.
                    menuParamsMessage.message = retValue.ToString() + " " + (protectionLocked ? "1" : "0") + " " + volumeString;
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=EncryptGetDeviceStatusDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptLockVolumes)
                {
                    mServerLog.LogText(@"MessageReceived=EncryptLockVolumes");
                    bool bret = false;
                    try
                    {
                        DeviceList deviceList = new DeviceList(false, mServerLog);
                        mBackupConfig.ReadBackupJobs(true);
                        // The volumes to lock are those of the system job's target device. With no
                        // such device, bret stays false and the reply is "0".
                        string targetVolumes = deviceList[mBackupConfig[mBackupConfig.mSysJobGuid].targetSigniture]?.driveLetters;
                        if (!string.IsNullOrEmpty(targetVolumes))
                        {
                            bret = new EncryptionEngineAccess().LockBackupDeviceVolumes(targetVolumes);
                        }
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: EncryptUnlockVolumes -> Exception error=" + comException.Message);
                    }
                    PipeServer.MessageStruct menuParamsMessage = new PipeServer.MessageStruct();
                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptLockVolumes1;
                    menuParamsMessage.message = bret ? "1" : "0";
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=EncryptLockVolumesDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptUnlockVolumes)
                {
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    int status = 0;
                    try
                    {
                        mServerLog.LogText(@"MessageReceived=EncryptUnlockVolumes");
                        string password = string.Empty;
                        int index = menuParamsMessage.message.IndexOf("/ENCPASS \"");
                        if (index != -1)
                        {
                            password = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                        }
                        DeviceList deviceList = new DeviceList(false, mServerLog);

                        // "/RESTORE" unlocks the source device's volumes; otherwise the system
                        // job's target is used. The engine's integer status is returned, and it
                        // stays 0 when an exception occurs.
                        if (menuParamsMessage.message.Contains("/RESTORE"))
                        {
                            status = new EncryptionEngineAccess().UnlockBackupDeviceVolumes(deviceList.mSourceDevice.driveLetters, password);
                        }
                        else
                        {
                            mBackupConfig.ReadBackupJobs(true);
                            string targetVolumes = deviceList[mBackupConfig[mBackupConfig.mSysJobGuid].targetSigniture].driveLetters;
                            status = new EncryptionEngineAccess().UnlockBackupDeviceVolumes(targetVolumes, password);
                        }
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: EncryptUnlockVolumes -> Exception error=" + comException.Message);
                    }

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptUnlockVolumes1;
                    menuParamsMessage.message = status.ToString();
                    mServicePipe.SendMessage(menuParamsMessage);

                    mServerLog.LogText(@"SendMessage=EncryptUnlockVolumesDone");

                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptToggleAutoUnlock)
                {
                    mServerLog.LogText(@"MessageReceived=EncryptToggleAutoUnlock");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    // Any character other than '0' after "/ENCAUTO " enables auto-unlock.
                    bool encAutoUnlock = menuParamsMessage.message[menuParamsMessage.message.IndexOf("/ENCAUTO ") + 9] != '0';

                    DeviceList deviceList = new DeviceList(false, mServerLog);
                    bool bret = false;
                    if (deviceList.mBackupDevice != null)
                    {
                        bret = new EncryptionEngineAccess().ToggleAutoUnlock(deviceList.mBackupDevice.driveLetters, encAutoUnlock);
                    }

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptToggleAutoUnlock1;
                    menuParamsMessage.message = bret ? "1" : "0";
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=EncryptToggleAutoUnlockDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptChangePassword)
                {
                    mServerLog.LogText(@"MessageReceived=EncryptChangePassword");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    bool bret = false;
                    string password = string.Empty;
                    int index = menuParamsMessage.message.IndexOf("/ENCPASS \"");
                    // Without a quoted "/ENCPASS" switch no password change is tried and the reply
                    // is "0".
                    if (index != -1)
                    {
                        password = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                        DeviceList deviceList = new DeviceList(false, mServerLog);
                        if (deviceList.mBackupDevice != null)
                        {
                            bret = new EncryptionEngineAccess().ChangePassword(deviceList.mBackupDevice.driveLetters, password);
                        }
                    }

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptChangePassword1;
                    menuParamsMessage.message = bret ? "1" : "0";
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=EncryptChangePasswordDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptNumericPassword)
                {
                    mServerLog.LogText(@"MessageReceived=EncryptNumericPassword");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    bool bret = false;
                    string path = string.Empty;
                    int index = menuParamsMessage.message.IndexOf("/ENCPATH \"");
                    // The numeric recovery password is created only when a quoted "/ENCPATH"
                    // switch and a backup device exist.
                    if (index != -1)
                    {
                        path = menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10);
                        DeviceList deviceList = new DeviceList(false, mServerLog);
                        if (deviceList.mBackupDevice != null)
                        {
                            bret = new EncryptionEngineAccess().CreateNumericPassword(deviceList.mBackupDevice.driveLetters, path);
                        }
                    }

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptNumericPassword1;
                    menuParamsMessage.message = bret ? "1" : "0";
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText("SendMessage=EncryptNumericPasswordDone");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptEnableTpm)
                {
                    mServerLog.LogText(@"SendMessage=EncryptEnableTpm");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    DeviceList deviceList = new DeviceList(false, mServerLog);
                    // The TPM protector is added to the source device's volumes; this branch sends
                    // no reply.
                    if (deviceList.mSourceDevice != null)
                    {
                        new EncryptionEngineAccess().EnableTpmProtector(deviceList.mSourceDevice.driveLetters);
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptLockOnComplate)
                {
                    mServerLog.LogText(@"SendMessage=EncryptLockOnComplate");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    // Any "1" anywhere in the message turns locking on completion on.
                    BackupConfig.Instance.BitLockerLockOnCompletion = menuParamsMessage.message.IndexOf("1") != -1;
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.PartitionAndFormatDevice)
                {
                    mServerLog.LogText(@"MessageReceived=PartitionAndFormatDevice");
                    // While mBackupInProgress is set, a further request is ignored without a
                    // reply. PartitionThreadProc clears the flag in its finally block.
                    if (!mBackupInProgress)
                    {
                        mBackupInProgress = true;

                        PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                        // WaitingForClient is sent first, so the client knows the request was
                        // accepted before parsing and partitioning start.
                        messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.WaitingForClient;
                        mServicePipe.SendMessage(messageResponse);

                        //--------------------------------------------------------------------
                        // Stop backup file watching as it is about to be invalidated
                        //--------------------------------------------------------------------
                        if (!mBackupConfig.ConfigCloningSoftware)
                        {
                            StopWatcher();
                        }

                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        // The password inside /ENCPASS is masked before logging, so the quoted
                        // value becomes "***".
                        mServerLog.LogText(@"MessageReceived: PartitionAndFormatDevice Parameters = " + Regex.Replace(menuParamsMessage.message ?? string.Empty, "/ENCPASS \"[^\"]*\"", "/ENCPASS \"***\""));
                        mJobGuid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                        bool isExtraDrive = menuParamsMessage.message.IndexOf("/EXTRA") != -1;
                        int index = -1;
                        string vhdPath = string.Empty;
                        // Detection looks for "/VHD " but the path is cut only from /VHD followed
                        // by a space and a quote, so a VHD request must quote its path.
                        bool isVhd = menuParamsMessage.message.IndexOf("/VHD ") != -1;
                        if (isVhd)
                        {
                            index = menuParamsMessage.message.IndexOf("/VHD \"");
                            vhdPath = menuParamsMessage.message.Substring(index + 6, menuParamsMessage.message.IndexOf("\"", index + 6) - index - 6);
                        }
                        bool isVhdRestore = menuParamsMessage.message.IndexOf("/VHDRESTORE ") != -1;
                        mBackupConfig.ConfigUsbBoot = menuParamsMessage.message.IndexOf("/USBboot") != -1;
                        bool isEchs = menuParamsMessage.message.IndexOf("/ECHS") != -1;
                        string encPass = string.Empty;
                        string encNumPath = string.Empty;
                        bool encAutoUnlock = true;
                        uint encLevel = 0;
                        // Encryption settings are read only when "/ENCLEVL" is present; otherwise
                        // encLevel stays 0 and PartitionThreadProc skips encryption. Here
                        // auto-unlock turns on only for the character '1'.
                        index = menuParamsMessage.message.IndexOf("/ENCLEVL");
                        if (index != -1)
                        {
                            index = menuParamsMessage.message.IndexOf("/ENCPASS \"");
                            encPass = (index != -1) ? menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10) : string.Empty;
                            index = menuParamsMessage.message.IndexOf("/ENCPATH \"");
                            encNumPath = (index != -1) ? menuParamsMessage.message.Substring(index + 10, menuParamsMessage.message.IndexOf("\"", index + 10) - index - 10) : string.Empty;
                            index = menuParamsMessage.message.IndexOf("/ENCAUTO");
                            encAutoUnlock = menuParamsMessage.message[menuParamsMessage.message.IndexOf("/ENCAUTO") + 9] == '1' ? true : false;
                            encLevel = Convert.ToUInt32(menuParamsMessage.message[menuParamsMessage.message.IndexOf("/ENCLEVL") + 9] - '0');
                        }

                        // The thread receives the parsed values as arguments except mJobGuid,
                        // which it reads from the static field when it starts.
                        Thread thrd = new Thread(() =>
                        {
                            this.PartitionThreadProc(mJobGuid, isVhd, vhdPath, isVhdRestore, isEchs, encPass, encNumPath, encLevel, encAutoUnlock, isExtraDrive);
                        });
                        thrd.Start();
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.LaunchBackup)
                {
                    // A running ScheduleLauncher is ended before anything else, and the device
                    // watcher is stopped for the duration of the backup.
                    BackupUtilities.BackupUtil.KillProcessIfRunning("ScheduleLauncher", true);

                    try
                    {
                        mBackupInProgress = true;
                        mServerLog.LogText(@"MessageReceived=LaunchBackup -> Backup In Progress");
                        StopDeviceWatcher();
                        mServerLog.LogText(@"MessageReceived=LaunchBackup");
                        System.Threading.Thread.Sleep(1500);
                        // The first launch also marks a job as created when no initial backup has
                        // completed yet.
                        if (!mBackupConfig.IsBackupJobCreated && !mBackupConfig.IsInitialBackupCompleted)
                        {
                            mBackupConfig.IsBackupJobCreated = true;
                        }
                        // The request itself is echoed to the client as ShowBackupProgress before
                        // parsing, so the client sees the same switches it sent.
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.ShowBackupProgress;
                        mServicePipe.SendMessage(menuParamsMessage);
                        mServerLog.LogText(@"SendMessage=LaunchBackupDisplay");

                        mJobGuid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                        bool isSystemBackup = menuParamsMessage.message.IndexOf("/SYS") != -1;
                        bool isForceFullBackup = menuParamsMessage.message.IndexOf("/FULL") != -1;
                        bool isShutdown = menuParamsMessage.message.IndexOf("/shutdown") != -1;
                        bool isTaskScheduled = menuParamsMessage.message.IndexOf("/TASK") != -1;
                        bool isClientVault = menuParamsMessage.message.IndexOf("/VAULT") != -1;
                        string vhdPath = string.Empty;
                        int index = menuParamsMessage.message.IndexOf("/VHD \"");
                        if (index != -1)
                        {
                            vhdPath = menuParamsMessage.message.Substring(index + 6, menuParamsMessage.message.IndexOf("\"", index + 6) - index - 6);
                        }
                        bool isQueryIncremental = menuParamsMessage.message.IndexOf("/INC") != -1;
                        bool isVersionPurge = menuParamsMessage.message.IndexOf("/PurgeVersions") != -1;
                        // A system backup started while booted from the backup drive removes every
                        // job schedule (Guid.Empty) first.
                        if (mBackupConfig.IsBackupDriveBooted && isSystemBackup)
                        {
                            BackupScheduler sched = new BackupScheduler();
                            sched.RemoveBackupJobSchedule(Guid.Empty, true);
                        }
                        // Pause and cancel are cleared and the engine's callbacks set before the
                        // ScheduledBackup is built, so a pause or cancel left from an earlier run
                        // cannot affect this one.
                        BackupData.mBackupPaused = 0;
                        BackupData.mBackupCancelled = 0;
                        ScheduledBackup.mWriteCacheCallback = SetDeviceWriteCacheSetting;
                        ScheduledBackup.mStartWatcherCallback = WatchBackupJobs;
                        ScheduledBackup sbFull = new ScheduledBackup(isSystemBackup, isForceFullBackup, isTaskScheduled, isClientVault);

                        // Watchers stop before the device list and jobs are reloaded; the engine
                        // restarts them later through ScheduledBackup.mStartWatcherCallback.
                        StopWatcher();
                        System.Threading.Thread.Sleep(1500);
                        DeviceList deviceList = new DeviceList(true, true, mServerLog);
                        mBackupConfig.ReadBackupJobs(false);
                        deviceList.ConvertBackupJobItemsFromStringsToLetters();
                        if (!isSystemBackup && !mBackupConfig[mJobGuid].Schedule.IsSystemBackup)
                        {
                            // For data jobs the version target folder is chosen: 2 for a forced
                            // full backup, 1 for a job that isn't real-time, 0 for a real-time
                            // job. The jobs are read and mapped again so the new folder is
                            // visible.
                            int newTarget = isForceFullBackup ? 2 : !mBackupConfig[mJobGuid].Schedule.IsRealTimeBackup ? 1 : 0;
                            mBackupConfig[mJobGuid].UpdateVersionTargetFolder(newTarget);
                            mBackupConfig.ReadBackupJobs(false);
                            deviceList.ConvertBackupJobItemsFromStringsToLetters();
                        }

                        //-------------------------------------------------------------------
                        // Send a message to the client indicating number of items to backup
                        //-------------------------------------------------------------------
                        if (isQueryIncremental)
                        {
                            menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.ScanningProcessDoneStatus1;

                            Thread thrd = new Thread(() =>
                            {
                                menuParamsMessage.message = mBackupEngine.QueryIncrementalBackupTotals(mJobGuid);
                                mServicePipe.SendMessage(menuParamsMessage);
                                mServerLog.LogText(@"SendMessage=ScanningProcessDone -> Backup data totals=" + menuParamsMessage.message);
                            });
                            thrd.Start();
                        }
                        else
                        {
                            DataScanner  dataScanner= new DataScanner();
                            dataScanner.DataScannerThreadStart(mJobGuid);
                        }

                        mServerLog.LogText(@"MessageReceived: LaunchBackup -> Launch initiated");
                        // The longer overload is used when a shutdown is requested or a VHD path
                        // was given. Both variants run on a new thread, so this handler returns at
                        // once.
                        if (isShutdown || vhdPath != string.Empty)
                        {
                            Thread thrd = new Thread(() =>
                            {
                                sbFull.LaunchScheduledBackup(mJobGuid, isVersionPurge, isShutdown, vhdPath);
                            });
                            thrd.Start();
                        }
                        else
                        {
                            Thread thrd = new Thread(() =>
                            {
                                sbFull.LaunchScheduledBackup(mJobGuid, isVersionPurge);
                            });
                            thrd.Start();
                        }
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: LaunchBackup -> Exception error=" + comException.Message);
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.GetIncrementalSystemTotal)
                {
                    try
                    {
                        mServerLog.LogText(@"MessageReceived=GetIncrementalSystemTotal");
                        PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                        // Unlike LaunchBackup this branch captures the GUID in a local, so the
                        // thread answers for the job that was asked for.
                        Guid jobGuid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                        //-------------------------------------------------------------------
                        // Send a message to the client indicating number of items to backup
                        //-------------------------------------------------------------------
                        Thread thrd = new Thread(() =>
                        {
                            menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.QueryIncrementalSystemTotalResponse;
                            menuParamsMessage.message = mBackupEngine.QueryIncrementalBackupTotals(jobGuid);
                            mServicePipe.SendMessage(menuParamsMessage);
                            mServerLog.LogText(@"SendMessage=ScanningProcessDone -> Backup data totals=" + menuParamsMessage.message);
                        });
                        thrd.Start();
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: LaunchBackup -> Exception error=" + comException.Message);
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.RestoreData)
                {
                    try
                    {
                        mServerLog.LogText(@"MessageReceived=RestoreData");
                        // The restore engine can restart file watching through the callback once
                        // it is done, so watchers are stopped first.
                        ScheduledBackup.mStartWatcherCallback = WatchBackupJobs;
                        StopWatcher();
                        DeviceList deviceList = new DeviceList(true, true, mServerLog);

                        DataScanner dataScanner = new DataScanner();
                        dataScanner.DataScannerThreadStart(Guid.Empty);

                        Thread thrd = new Thread(() =>
                        {
                            // mRestorePaused takes 1 while running, 0 while paused and -1 when
                            // cancelled, the values set by the three branches below. It is set to
                            // 1 before the restore starts, and RestoreComplete is sent when it
                            // returns.
                            RestoreObject.Instance.mRestorePaused = 1;
                            mRestoreEngine.RestoreBackupData();
                            mServerLog.LogText(@"MessageReceived -> Restore completed");
                            PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                            messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.RestoreComplete;
                            mServicePipe.SendMessage(messageResponse);
                        });
                        thrd.Start();
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: RestoreData -> Exception error=" + comException.Message);
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.CancelRestore)
                {
                    mServerLog.LogText(@"MessageReceived=CancelRestore");
                    RestoreObject.Instance.mRestorePaused = -1;
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.PauseRestore)
                {
                    mServerLog.LogText(@"MessageReceived=PauseRestore");
                    RestoreObject.Instance.mRestorePaused = 0;
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ResumeRestore)
                {
                    mServerLog.LogText(@"MessageReceived=ResumeRestore");
                    RestoreObject.Instance.mRestorePaused = 1;
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ToggleIncludeLargeFile)
                {
                    mServerLog.LogText(@"MessageReceived=ToggleLargeFileIncremental");
                    PipeServer.MessageStruct messageResponse = GetServerMessage(message);
                    IncludeLargeFiles(messageResponse.message == "/True");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.DeleteCloudData)
                {
                    try
                    {
                        mServerLog.LogText(@"MessageReceived=DeleteCloudData");
                        // This path also calls RestoreBackupData, but it leaves mRestorePaused
                        // untouched and reports DeleteCloudDataComplete when it returns.
                        DeviceList deviceList = new DeviceList(true, true, mServerLog);
                        DataScanner dataScanner = new DataScanner();
                        dataScanner.DataScannerThreadStart(Guid.Empty);
                        Thread thrd = new Thread(() =>
                        {
                            mRestoreEngine.RestoreBackupData();
                            mServerLog.LogText(@"MessageReceived: DeleteCloudData -> Delete cloud data completed");
                            var messageResponse = new PipeServer.MessageStruct();
                            messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.DeleteCloudDataComplete;
                            mServicePipe.SendMessage(messageResponse);
                        });
                        thrd.Start();
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"MessageReceived: DeleteCloudData -> Exception error=" + comException.Message);
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.StartFileWatcher)
                {
                    mServerLog.LogText(@"MessageReceived=StartFileWatcher");
                    // Rebuilds the device list, re-reads the jobs and maps their letters before
                    // starting the watchers, as at startup.
                    DeviceList deviceList = new DeviceList(true, false, mServerLog);
                    mBackupConfig.ReadBackupJobs(true);
                    deviceList.ConvertBackupJobItemsFromStringsToLetters();
                    WatchBackupJobs();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.StopFileWatcher)
                {
                    mServerLog.LogText(@"MessageReceived=StopFileWatcher");
                    StopWatcher();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.StartDeviceWatcher)
                {
                    // The device's encryption status is queried before the device watcher starts;
                    // the result is not used further here.
                    DeviceList deviceList = new DeviceList(true, false, mServerLog);
                    string volumesOpenString = string.Empty;
                    bool isVhd = false;
                    if (deviceList.mBackupDevice != null)
                    {
                        new EncryptionEngineAccess().GetDeviceStatus(deviceList.mBackupDevice.driveLetters, ref volumesOpenString, ref isVhd);
                    }
                    else
                    {
                        mServerLog.LogText(@"MessageReceived: StartDeviceWatching -> No backup device");
                    }
                    mServerLog.LogText(@"MessageReceived=StartDeviceWatching");
                    StartDeviceWatcher();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.StopDeviceWatcher)
                {
                    mServerLog.LogText(@"MessageReceived=StopDeviceWatching");
                    StopDeviceWatcher();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.StopAllServices)
                {
                    mServerLog.LogText(@"MessageReceived=StopAllServices");
                    StopAllServices(true);
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.PurgeDataBackupFolders)
                {
                    mServerLog.LogText(@"MessageReceived=PurgeDataBackupFolders");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    Guid guid = new Guid(menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/GUID ") + 6, 36));
                    // The versions database is named by the job's ShortGuid string. Each folder is
                    // deleted in its own try, so one failure does not stop the others. The
                    // database file is deleted only when at least one folder was listed, and no
                    // reply is sent.
                    List<string> paths = new SQLiteFileVersions(((ShortGuid)guid).ToString(), false, mServerLog).GetVersionFolders();
                    if (paths.Count > 0)
                    {
                        try
                        {
                            foreach (string deletePath in paths)
                            {
                                try
                                {
                                    Directory.Delete(deletePath, true);
                                }
                                catch (Exception comException)
                                {
                                    mServerLog.LogError(@"SendMessage -> PurgeDataBackupFolders delete backup paths: Exception=" + comException.Message);
                                }
                            }
                            File.Delete(Logging.GetVersionsDatabasePath(((ShortGuid)guid).ToString()));
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"SendMessage -> PurgeDataBackupFolders: Exception=" + comException.Message);
                        }
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.Uninstall)
                {
                    mServerLog.LogText(@"MessageReceived=Uninstall");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);

                    // The boot menu and every job schedule are removed first. Passing Guid.Empty
                    // selects all schedules.
                    StartupBootMenu helper = new StartupBootMenu(menuParamsMessage.message);
                    helper.RemoveStartMenu(true);

                    BackupScheduler sched = new BackupScheduler();
                    sched.RemoveBackupJobSchedule(Guid.Empty, false);

                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(Logging.GetRansomwareDeviceListPath());
                        XmlNode mounteddevice = doc.DocumentElement["device"];

                        // Walks the device nodes of the XML file one sibling at a time and skips
                        // nodes whose source is "1". Each other device is shown again (mode 0)
                        // without a client reply.
                        while (mounteddevice != null)
                        {
                            if (mounteddevice["source"].InnerText == @"1")
                            {
                                mounteddevice = mounteddevice.NextSibling;
                                continue;
                            }
                            string deviceid = mounteddevice["deviceid"].InnerText;
                            string altid = mounteddevice["alternateid"].InnerText;
                            UpdateDisabledDevice(deviceid, altid, 0, false);
                            mServerLog.LogText(@"SendMessage -> Uninstall: Remove Drive Shadow: " + altid);
                            mounteddevice = mounteddevice.NextSibling;
                        }
                    }
                    catch (Exception comException)
                    {
                        mServerLog.LogError(@"SendMessage -> Uninstall: Exception=" + comException.Message);
                    }

                    // UninstallDone is sent before StopAllServices(true) ends the process.
                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.UninstallDone;
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText(@"SendMessage=UninstallDone");
                    StopAllServices(true);
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.PauseBackup)
                {
                    // Pausing sets both the server flag and the engine's BackupData flag, which
                    // the engine reads while it runs.
                    mPauseBackups = true;
                    BackupData.mBackupPaused = 1;
                    PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                    messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.BackupPaused1;
                    mServicePipe.SendMessage(messageResponse);
                    mServerLog.LogText(@"SendMessage=BackupPaused");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ResumeBackup)
                {
                    mPauseBackups = false;
                    BackupData.mBackupPaused = 0;
                    PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                    messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.BackupResumed1;
                    mServicePipe.SendMessage(messageResponse);
                    mServerLog.LogText(@"SendMessage=BackupResumed");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.CancelBackup)
                {
                    mServerLog.LogText(@"SendMessage=CancelBackup");
                    // Only a running backup is flagged as cancelled. The flags are cleared in any
                    // case, mProgressLock is set to release one blocked progress callback, and
                    // watching restarts.
                    if (mBackupInProgress)
                    {
                        BackupData.mBackupPaused = 1;
                        BackupData.mBackupCancelled = 1;
                    }

                    mBackupInProgress = false;
                    mPauseBackups = false;

                    mProgressLock.Set();
                    WatchBackupJobs();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.UpdateUsbDriver)
                {
                    // Applies only when booted from the backup drive and the source device is USB.
                    // The site-licensed Windows 10/11 path marshals the device struct into a
                    // buffer 400 bytes larger than its size; the other path takes no arguments. No
                    // reply is sent.
                    if (mBackupConfig.IsBackupDriveBooted)
                    {
                        DeviceList deviceList = new DeviceList(false, mServerLog);
                        if ((deviceList.mSourceDevice != null) && deviceList.mSourceDevice.IsUsbDevice)
                        {
                            if (BackupUtilities.SiteLicenseConfig.Instance.IsLicensedToZentevik && (OSVersionInfo.IsWin10 || OSVersionInfo.IsWin11))
                            {
                                IntPtr device = IntPtr.Zero;
                                DeviceList.BackupDevice usbDev = deviceList.mSourceDevice;
                                device = Marshal.AllocHGlobal(Marshal.SizeOf<DeviceList.BackupDevice>(usbDev) + 400);
                                if (device != IntPtr.Zero)
                                {
                                    Marshal.StructureToPtr(usbDev, device, false);
                                    NativeMethods.UPDATE_ZENLEREN_BOOT_VALUES(device, 0);
                                    Marshal.FreeHGlobal(device);
                                }
                            }
                            else
                            {
                                NativeMethods.UPDATE_USB_STARTUP_VALUES();
                            }
                        }
                    }
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.MakeFlashDriveActive)
                {
                    mServerLog.LogText(@"SendMessage=MakeFlashDriveActive");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    DeviceList deviceList = new DeviceList(false, mServerLog);
                    // Everything after "/L " is the drive letter, and a "/UEFI" switch sets isUefi
                    // to 1. The device list is rebuilt after the drive is made bootable.
                    string letter = menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/L ") + 3);
                    int isUefi = (menuParamsMessage.message.IndexOf("/UEFI") != -1) ? 1 : 0;
                    ScheduledBackup sbFlash = new ScheduledBackup();
                    sbFlash.MakeFlashDriveBootable(deviceList, string.Empty, isUefi, 0, letter);
                    deviceList = new DeviceList(true, true, mServerLog);

                    menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.FlashDriveActivated;
                    menuParamsMessage.message = string.Empty;
                    mServicePipe.SendMessage(menuParamsMessage);
                    mServerLog.LogText(@"SendMessage=FlashDriveActivated");
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.PartitionAndFormatVhdHost)
                {
                    mServerLog.LogText(@"SendMessage=PartitionAndFormatVhdHost");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    DeviceList deviceList = new DeviceList(false, mServerLog);
                    // The three characters after "/D " are the mount point, for example "F:\". The
                    // host boot menu is created from it, and the reply waits 3.5 seconds on a
                    // thread.
                    string mountLetter = menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/D ") + 3, 3);
                    string letter = menuParamsMessage.message.Substring(menuParamsMessage.message.IndexOf("/L ") + 3);
                    bool isUefi = (menuParamsMessage.message.IndexOf("/UEFI") != -1);
                    ScheduledBackup sbHost = new ScheduledBackup();
                    sbHost.MakeFlashDriveBootable(deviceList, mountLetter, isUefi ? 1 : 0, 1, letter);
                    new StartupBootMenu(string.Empty, isUefi, mountLetter).CreateVhdHostStartMenu(false);
                    deviceList = new DeviceList(true, true, mServerLog);
                    Thread thrd = new Thread(() =>
                    {
                        System.Threading.Thread.Sleep(3500);
                        menuParamsMessage.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.VhdHostFormattedStatus1;
                        menuParamsMessage.message = string.Empty;
                        mServicePipe.SendMessage(menuParamsMessage);
                        mServerLog.LogText(@"SendMessage=VhdHostFormatted");
                    });
                    thrd.Start();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ClientFormatDone)
                {
                    mServerLog.LogText(@"SendMessage=ClientFormatDone");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    // Records whether the client's format reported "/OK" and releases
                    // PartitionDevicePrgCallback, which waits for this with no timeout.
                    mShellFormatStatus = (menuParamsMessage.message.IndexOf("/OK") != -1);
                    mProgressLock.Set();
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.ShutDownSystem)
                {
                    mServerLog.LogText(@"MessageReceived=ShutDownSystem");
                    PipeServer.MessageStruct menuParamsMessage = GetServerMessage(message);
                    // Under WinPE, wpeutil is used: "/s" anywhere means shutdown, anything else
                    // reboot.
                    if (mBackupConfig.ConfigWinPE)
                    {
                        string winPeUtilFileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\wpeutil.exe";
                        string winPeOption = string.Empty;
                        if (menuParamsMessage.message.IndexOf("/s") != -1)
                        {
                            winPeOption = @"shutdown";
                        }
                        else
                        {
                            winPeOption = @"reboot";
                        }
                        Process shutdownProcess = new Process()
                        {
                            StartInfo =
                            {
                                WindowStyle = ProcessWindowStyle.Hidden,
                                FileName = winPeUtilFileName,
                                Arguments = winPeOption,
                            }
                        };
                        shutdownProcess.Start();
                    }
                    else
                    {
                        // Outside XP a message starting with "/r" has every "/r" replaced by "/g",
                        // so "/r /t 0" becomes "/g /t 0" before it is passed to shutdown.exe.
                        if (!OSVersionInfo.IsWinXp32or64 && menuParamsMessage.message[1] == 'r')
                        {
                            menuParamsMessage.message = menuParamsMessage.message.Replace("/r", "/g");
                        }
                        ShutdownSystem(menuParamsMessage.message);
                    }

                }
            }
            catch (Exception comException)
            {
                mServerLog.LogError(@"MessageReceived: Exception error=" + comException.Message);
            }
        }

        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            // Only the first SizeOf(MessageStruct) bytes are copied, so the message must be at
            // least that long. PtrToStructure builds a new managed struct from the buffer, which
            // is why the buffer can be freed before returning.
            int msgSize = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            var i = Marshal.AllocHGlobal(msgSize);
            Marshal.Copy(message, 0, i, msgSize);
            PipeServer.MessageStruct menuParamsMessage = (PipeServer.MessageStruct)Marshal.PtrToStructure(i, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(i);
            return menuParamsMessage;
        }

        public void StopAllServices(bool shutdownServer)
        {
            mServerLog.LogText(@"MessageReceived=StopAllServices");

            // Watchers exist only outside the cloning and flash installer builds, so only there
            // are they stopped.
            if (!mBackupConfig.ConfigCloningSoftware && !mBackupConfig.ConfigFlashInstallerSoftware)
            {
                StopWatcher();
            }

            if (shutdownServer)
            {
                // Both pipes are disposed and the process ends with exit code 1; nothing after
                // this call runs.
                mBackupEngine.mProgressPipe.Dispose();
                mServicePipe.Dispose();
                Environment.Exit(1);
            }
        }

        public static void ShutdownSystem(string options)
        {
            // Same WinPE rule as the ShutDownSystem branch: "/s" anywhere means shutdown, anything
            // else reboot. Outside WinPE the options go to shutdown.exe unchanged.
            if (mBackupConfig.ConfigWinPE)
            {
                string winPeUtilFileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\wpeutil.exe";
                string winPeOption = string.Empty;
                if (options.IndexOf("/s") != -1)
                {
                    winPeOption = @"shutdown";
                }
                else
                {
                    winPeOption = @"reboot";
                }
                Process shutdownProcess = new Process()
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = winPeUtilFileName,
                        Arguments = winPeOption,
                    }
                };
                shutdownProcess.Start();
            }
            else
            {
                Process shutdownProcess = new Process()
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "shutdown",
                        Arguments = options,
                    }
                };
                shutdownProcess.Start();
            }
        }

        private int PartitionDevicePrgCallback(PipeServer.ProgressStruct ps)
        {
            // A non-zero SendMessage result counts as delivered. A ProgessUpdate then waits up to
            // 40 seconds for the client's ProgessUpdateResponse. ScanningProcessAndCancelStatus
            // waits with no timeout for ClientFormatDone and returns 1 when it reported "/OK",
            // else 0.
            if (mServicePipe.SendMessage(ps) != 0)
            {
                if (ps.id == (PipeServer.MessageFlag)PipeServer.MessageFlag.ProgessUpdate)
                {
                    mServerLog.LogText(@"PartitionDevicePrgCallback: SendMessage=" + ps.id.ToString() + @", value=" + ps.value + @", percent=" + ps.percent);
                    if (!mProgressLock.WaitOne(40000))
                    {
                        mServerLog.LogText(@"PartitionDevicePrgCallback: mProgressLock timeout -> SendMessage=" + ps.id.ToString());
                    }
                }
                else if (ps.id == (PipeServer.MessageFlag)PipeServer.MessageFlag.ScanningProcessAndCancelStatus)
                {
                    mProgressLock.WaitOne();
                    return mShellFormatStatus ? 1 : 0;
                }
            }
            else
            {
                mServerLog.LogText(@"PartitionDevicePrgCallback: SendMessage FAILED!");
            }

            // Other sends return BackupData.mBackupCancelled, 1 after a cancel, so the native
            // partition code can stop.
            return BackupData.mBackupCancelled;
        }

        private int PartitionDeviceMsgCallback(PipeServer.MessageStruct ms)
        {
            // Each engine message blocks up to 40 seconds for the client's acknowledgement. The
            // return value is 0 whether the send worked, timed out or failed.
            if (mServicePipe.SendMessage(ms) != 0)
            {
                mServerLog.LogText(@"PartitionDeviceMsgCallback: SendMessage=" + ms.id.ToString());
                if (!mProgressLock.WaitOne(40000))
                {
                    mServerLog.LogText(@"PartitionDeviceMsgCallback: mProgressLock timeout -> SendMessage=" + ms.id.ToString());
                }
            }
            else
            {
                mServerLog.LogText(@"PartitionDeviceMsgCallback: SendMessage FAILED!");
            }
            return 0;
        }

        public static void UpdateDisabledDevice(string deviceId, string altDeviceId, uint hideDrive, bool updateClient)
        {
            // hideDrive 0 shows the device, 1 hides it and 2 only queries it. The status starts at
            // "1" and keeps that value for a query.
            string status = "1";
            // Spawn New Thread
            Thread thrd = new Thread(() =>
            {
                Thread.Sleep(1500);
                NativeMethods.DISABLE_HOST_DEVICE_ACCESS(hideDrive, deviceId, altDeviceId);

                // After a show or hide, mode 2 reads the state back. When showing still reads 1,
                // or hiding still reads 0, the call is repeated after 5 seconds, and "0" is
                // reported if the repeated call again returns that same value.
                if (hideDrive != 2)
                {
                    uint status1 = NativeMethods.DISABLE_HOST_DEVICE_ACCESS(2, deviceId, altDeviceId);
                    if ((hideDrive == 0 && status1 == 1) || (hideDrive == 1 && status1 == 0))
                    {
                        // In some cases it takes longer for state to change, wait and try again
                        Thread.Sleep(5000);
                        status1 = NativeMethods.DISABLE_HOST_DEVICE_ACCESS(hideDrive, deviceId, altDeviceId);
                        status = (hideDrive == 0 && status1 == 1) || (hideDrive == 1 && status1 == 0) ? "0" : "1";
                    }
                }
            });
            thrd.Start();
            // Join makes the caller wait for the native calls, including the possible 5-second
            // retry, before status is read below.
            thrd.Join();

            // A show or hide finishes on another thread that updates the device list and may
            // reply. A query replies here at once.
            if (hideDrive != 2)
            {
                thrd = new Thread(() =>
                {
                    DeviceListThreadProc(altDeviceId, hideDrive, status, updateClient);
                });
                thrd.Start();
            }
            else
            {
                PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.TargetStatus1;
                messageResponse.message = status;
                mServicePipe.SendMessage(messageResponse);
                mServerLog.LogText(@"SendMessage=TargetStatusDone");
            }
        }

        public static void DeviceListThreadProc(string target, uint hideDrive, string status, bool updateClient)
        {
            // Waits 2 seconds before the device list is rebuilt. Only hiding marks the target as
            // protected, and the reply is sent only when the caller asked for one.
            System.Threading.Thread.Sleep(2000);
            if (hideDrive == 1)
            {
                DeviceList deviceList = new DeviceList(true, true, mServerLog);
                deviceList.SetProtectedDevice(target, hideDrive == 1);
            }

            if (updateClient)
            {
                PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.TargetStatus1;
                messageResponse.message = status;
                mServicePipe.SendMessage(messageResponse);
                mServerLog.LogText(@"SendMessage=TargetStatusDone");
            }
        }

        public void PartitionThreadProc(Guid jobGuid, bool isVhd, string vhdPath, bool isVhdRestore, bool isEchs, string encPass, string encNumPath, uint encLevel, bool encAutoUnlock, bool isExtraDrive)
        {
            try
            {
                mBackupConfig.ReadBackupJobs(true);
                ScheduledBackup sbFull = new ScheduledBackup();
                // The device list is built for the VHD path when one was given; a missing backup
                // device throws and is reported as "partition error".
                DeviceList deviceList = new DeviceList(isVhd, true, vhdPath, isVhdRestore, mServerLog);
                if (deviceList.mBackupDevice == null)
                {
                    throw new ArgumentNullException("deviceList.mBackupDevice");
                }

                // For a VHD device, each saved partition list file that exists gets the device's
                // current access string as its signature before partitioning.
                if (deviceList.mBackupDevice.IsVhdDevice)
                {
                    string vhdPath1 = Logging.GetPartitionListPath(deviceList.mBackupDevice.deviceSignature);
                    if (File.Exists(vhdPath1))
                    {
                        sbFull.UpdatepartitionListSignature(vhdPath1, null, deviceList.mBackupDevice.accessString);
                    }

                    vhdPath1 = Logging.GetUserPartitionListPath(deviceList.mBackupDevice.deviceSignature);
                    if (File.Exists(vhdPath1))
                    {
                        sbFull.UpdatepartitionListSignature(vhdPath1, null, deviceList.mBackupDevice.accessString);
                    }
                }

                NativeMethods.PartitionDevicePrgDelegate prgCallback = PartitionDevicePrgCallback;
                uint ret = 0x7FFFFFFF;
                // The progress callback lets the native code report progress and read
                // cancellation; the initial 0x7FFFFFFF only stands until this call returns.
                ret = sbFull.PartitionAndFormatDevice(jobGuid, deviceList, prgCallback, isEchs, isExtraDrive);
                mServerLog.LogText(@"PartitionThreadProc: PartitionAndFormatDevice return=" + ret.ToString());
                if (ret == NativeMethods.ERROR_SUCCESS)
                {
                    // After success the device list is rebuilt. A VHD's new signature is copied
                    // into the device and saved to the job, and the jobs are re-read so later
                    // steps use it.
                    deviceList = new DeviceList(true, true, vhdPath, isVhdRestore, mServerLog);
                    if (isVhd)
                    {
                        deviceList.mDstSignature = deviceList.mVhdSignature;
                        deviceList.mBackupDevice.deviceSignature = deviceList.mVhdSignature;
                        mBackupConfig.UpdateBackupJobSignature(jobGuid, deviceList.mBackupDevice.deviceSignature);
                        mBackupConfig.ReadBackupJobs(true);
                    }

                    // When the rebuilt list has no destination signature, the job's saved target
                    // signature is used instead.
                    if (deviceList.mDstSignature == string.Empty)
                    {
                        mBackupConfig.ReadBackupJobs(true);
                        deviceList.mDstSignature = mBackupConfig[jobGuid].targetSigniture;
                    }

                    sbFull.UpdateTargetDeviceSignature(deviceList.mBackupDevice, deviceList.mBackupDevice.deviceSignature);

                    // Encryption runs only after a successful partition, only for a non-VHD
                    // target, and only when a level was sent. EncryptBackupVolumes1 is sent when
                    // it returns.
                    if (encLevel != 0 && !isVhd)
                    {
                        new EncryptionEngineAccess(mServicePipe).EncryptBackupDeviceVolumes(deviceList.mBackupDevice.driveLetters, encPass, encNumPath, encLevel, encAutoUnlock, true);
                        var messageResponse = new PipeServer.MessageStruct();
                        messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.EncryptBackupVolumes1;
                        mServicePipe.SendMessage(messageResponse);
                        mServerLog.LogText(@"PartitionThreadProc=EncryptBackupVolumesDone");
                    }
                }

                // A cancelled run is reported like a success with PartitionFormatDone; any other
                // code is sent as PartitionFormatError.
                if (ret == NativeMethods.ERROR_SUCCESS || ret == NativeMethods.ERROR_CANCELLED)
                {
                    var messageResponse = new PipeServer.MessageStruct();
                    messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.PartitionFormatDone;
                    mServicePipe.SendMessage(messageResponse);
                    mServerLog.LogText(@"PartitionThreadProc: SendMessage=WaitingForBackup");
                }
                else
                {
                    ExitWithError("partition error");
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogText(@"PartitionThreadProc: Exception=" + comException.Message);
                ExitWithError("partition error");
            }
            finally
            {
                mBackupInProgress = false;
                BackupData.mBackupCancelled = 0;
                BackupData.mBackupPaused = 0;
            }
        }

        public void ExitWithError(string error)
        {
            // Sends PartitionFormatError with the given text; the process keeps running.
            PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
            messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.PartitionFormatError;
            messageResponse.message = error;
            mServicePipe.SendMessage(messageResponse);
        }

        public static bool ToggleSafeMode(string message)
        {
            // bret turns true only when the last step, from locating the BCD store to removing the
            // letter, finishes without an exception.
            bool bret = false;

            bool isEnabled = false;
            bool isRegular = false;
            bool isStandard = false;
            string menuId = String.Empty;
            bool isSafeBootMinimal = false;
            string menuDesc = String.Empty;
            string targetSig = string.Empty;
            string targetAccess = string.Empty;
            string cmdLine = string.Empty;
            string pathToBCD = string.Empty;
            UInt32 diskNumber = 1;
            string bcdePath = string.Empty;
            string driveLetters = string.Empty;
            int driveNumber = 0;
            try
            {
                // "/Y" enables safe mode and its absence disables it. "/R" targets the current
                // entry and the target disk's matching entry, and "/W" targets {default} in the
                // target's store. Description and signature are cut as in the IsBootingSafeMode
                // branch.
                isEnabled = message.Contains("/Y");
                isSafeBootMinimal = message.Contains("/R");
                isStandard = message.Contains("/W");
                int indexDescId = message.IndexOf("/MENU ") + 6;
                int indexDescLength = message.IndexOf(" /TARGET ") - indexDescId;
                menuDesc = message.Substring(indexDescId, indexDescLength);

                targetSig = message.Substring(message.IndexOf("/TARGET ") + 8);
                mServerLog.LogText(@"ToggleSafeMode: Enable=" + (isEnabled ? @"Yes" : @"No"));
                mServerLog.LogText(@"ToggleSafeMode: BootBackup=" + (isSafeBootMinimal ? @"Yes" : @"No"));
                mServerLog.LogText(@"ToggleSafeMode: BootWinMenu=" + (isStandard ? @"Yes" : @"No"));
                mServerLog.LogText(@"ToggleSafeMode: MenuDesc=" + menuDesc);
                mServerLog.LogText(@"ToggleSafeMode: TargetSig=" + targetSig);
                DeviceList deviceList = new DeviceList(false, mServerLog);
                DeviceList.BackupDevice targetDevice = deviceList[targetSig];
                targetAccess = targetDevice.accessString;

                // The first bcdedit call changes the running store: {current} with "/R", otherwise
                // the entry with the described menu's id. It runs only when "/R" is set or a menu
                // id was found.
                if (isSafeBootMinimal)
                {
                    cmdLine = isEnabled ? @"/set {current} safeboot minimal" : @"/deletevalue {current} safeboot";
                }
                else
                {
                    StartupBootMenuWin8 helperW8 = new StartupBootMenuWin8(menuDesc);
                    isRegular = false;
                    menuId = helperW8.GetStartMenuId(ref isRegular);
                    cmdLine = isEnabled ? @"/set " + menuId + @" safeboot minimal" : @"/deletevalue " + menuId + @" safeboot";
                }
                mServerLog.LogText(@"ToggleSafeMode: Command line=" + cmdLine);
            }
            catch (Exception comException)
            {
                bret = false;
                mServerLog.LogError(@"ToggleSafeMode: Get parameters exception error=" + comException.Message);
            }

            try
            {
                if (isSafeBootMinimal || menuId != string.Empty)
                {
                    Process bcdeProcess = new Process()
                    {
                        StartInfo =
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            FileName = "BcdEdit",
                            Arguments = cmdLine,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    bcdeProcess.Start();
                    bcdeProcess.WaitForExit();
                }


                string volumeString = string.Empty;
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    volumeString += drive.Name[0].ToString();
                }

                // The same free-letter search as IsBootingSafeMode: with drives C, D and E,
                // driveNumber becomes 2 and the letter is 'F'.
                driveLetters = "DEFGHIJKLMNOPQRSTUVWXYZ";
                foreach (var letter in driveLetters)
                {
                    if (!volumeString.Contains(letter))
                        break;
                    driveNumber++;
                }

                // An error here stops this step before DiskPart runs; the next step still tries
                // the store under the chosen letter.
                diskNumber = NativeMethods.GET_DISK_NUMBER(targetAccess);
                if (diskNumber == UInt32.MaxValue)
                {
                    throw new InvalidOperationException("GET_DISK_NUMBER returned an error!");
                }

                string scriptText = String.Format("SELECT DISK {0}\r\nSELECT PART 1\r\nASSIGN LETTER {1}", diskNumber, driveLetters[driveNumber]);
                mServerLog.LogText(@"ToggleSafeMode: DiskPart text file=" + scriptText);
                // Turbo.txt is written to the process's current directory, where DiskPart's
                // relative "/s Turbo.txt" argument reads it.
                File.WriteAllText(@"Turbo.txt", scriptText);

                Process diskPartProcess = new Process()
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "DiskPart",
                        Arguments = String.Format(@"/s Turbo.txt"),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                diskPartProcess.Start();
                diskPartProcess.WaitForExit();
            }
            catch (Exception comException)
            {
                bret = false;
                mServerLog.LogError(@"ToggleSafeMode: Issue initial command exception error=" + comException.Message);
            }

            try
            {
                // The BCD store is searched under \BOOT and then \EFI\Microsoft\BOOT of the
                // mounted partition; when neither exists, the throw skips the changes and the
                // letter removal.
                pathToBCD = driveLetters[driveNumber]+@":\BOOT";
                if(!Directory.Exists(pathToBCD))
                {
                    pathToBCD = driveLetters[driveNumber] + @":\EFI\Microsoft\BOOT";
                    if (!Directory.Exists(pathToBCD))
                    {
                        throw new InvalidOperationException("Unable to locate BCD path!");
                    }
                }
                pathToBCD += "\\BCD";

                mServerLog.LogText(@"ToggleSafeMode: BCD path=" + pathToBCD);
                if (isSafeBootMinimal)
                {
                    // With "/W" the target's {default} entry is used. Otherwise the entry id is
                    // the 36 characters after the last '{' before the description in the store
                    // listing.
                    if (isStandard)
                    {
                        menuId = @"default";
                    }
                    else
                    {
                        try
                        {
                            Process bcdeProcess = new Process();
                            bcdeProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            bcdeProcess.StartInfo.FileName = "BcdEdit";
                            bcdeProcess.StartInfo.Arguments = String.Format(@"/store {0}", pathToBCD);
                            bcdeProcess.StartInfo.UseShellExecute = false;
                            bcdeProcess.StartInfo.CreateNoWindow = true;
                            bcdeProcess.StartInfo.RedirectStandardOutput = true;
                            using (Process exeProcess = Process.Start(bcdeProcess.StartInfo))
                            using (StreamReader reader = exeProcess.StandardOutput)
                            {
                                string result = reader.ReadToEnd();
                                int indexBcd = result.IndexOf(menuDesc);
                                if (indexBcd != -1)
                                {
                                    string bcdString = result.Substring(0, indexBcd);
                                    menuId = bcdString.Substring(bcdString.LastIndexOf('{') + 1, 36);
                                }
                            }

                            mServerLog.LogText(@"ToggleSafeMode: MenuId=" + menuId);
                        }
                        catch (Exception comException)
                        {
                            mServerLog.LogError(@"ToggleSafeMode: Exception error=" + comException.Message);
                        }
                    }
                }

                // With "/R" the second change runs only when an id was found; without "/R" it
                // always targets {default}. The doubled braces in the format string produce
                // literal braces, for example "/store F:\BOOT\BCD /set {default} safeboot
                // minimal".
                if (!isSafeBootMinimal || menuId != string.Empty)
                { 
                    if (isSafeBootMinimal)
                    {
                        cmdLine = isEnabled ? String.Format(@"/store {0} /set {{{1}}} safeboot minimal", pathToBCD, menuId) : String.Format(@"/store {0} /deletevalue {{{1}}} safeboot", pathToBCD, menuId);
                    }
                    else
                    {
                        cmdLine = isEnabled ? String.Format(@"/store {0} /set {{{1}}} safeboot minimal", pathToBCD, "default") : String.Format(@"/store {0} /deletevalue {{{1}}} safeboot", pathToBCD, "default");
                    }
                    mServerLog.LogText(@"ToggleSafeMode: Command line #2=" + cmdLine);
                    Process bcdeProcess = new Process()
                    {
                        StartInfo =
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            FileName = "BcdEdit",
                            Arguments = cmdLine,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    bcdeProcess.Start();
                    bcdeProcess.WaitForExit();
                }

                // The letter assigned earlier is removed again with the same disk number and
                // letter.
                File.WriteAllText(@"Turbo2.txt", String.Format("SELECT DISK {0}\r\nSELECT PART 1\r\nREMOVE LETTER={1}:", diskNumber, driveLetters[driveNumber]));
                Process diskPart2Process = new Process()
                {
                    StartInfo =
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "DiskPart",
                        Arguments = @"/s Turbo2.txt",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                diskPart2Process.Start();
                diskPart2Process.WaitForExit();

                bret = true;
            }
            catch (Exception comException)
            {
                bret = false;
                mServerLog.LogError(@"ToggleSafeMode: Issue 2nd command exception error=" + comException.Message);
            }

            return bret;
        }
        private void InitializeComponent()
        {

        }

        public void InstallRemovableMediaDriver(string message, bool isVhd)
        {
            // The install, optional retry, uninstall and reply all run on one new thread, so the
            // pipe handler returns at once.
            Thread thrd = new Thread(() =>
            {
                IntPtr status = IntPtr.Zero;
                try
                {
                    // For a VHD, 32 is OR-ed into the configured settings; for example settings 1
                    // become 33.
                    uint installSettings = isVhd ? mBackupConfig.ConfigSettings | 32 : mBackupConfig.ConfigSettings;
                    status = NativeMethods.INSTALL_DEVICE_DRIVER(DeviceList.ConvertDeviceInstanceId(message), Logging.GetAppPath(true) + @"\FlashBoot\FlashBoot.inf", installSettings);
                }
                catch (Exception comException)
                {
                    mServerLog.LogError("InstallRemovableMediaDriver: Exception error=" + comException.Message);
                }
                mServerLog.LogText("InstallRemovableMediaDriver: INSTALL_DEVICE_DRIVER completed");

                string messageToSend = string.Empty;
                // Per the logs, 638 means a reboot is needed and is reported as "/REBOOT";
                // 0xE0000205 is logged as ERROR_INVALID_DEVINST_NAME.
                if (status.ToInt64() == 638)
                {
                    messageToSend = @"/REBOOT";
                    mServerLog.LogText("InstallRemovableMediaDriver: INSTALL_DEVICE_DRIVER reboot required");
                }
                else if ((uint)status.ToInt64() == 0xE0000205)
                {
                    mServerLog.LogError("InstallRemovableMediaDriver: INSTALL_DEVICE_DRIVER returned ERROR_INVALID_DEVINST_NAME");
                    // The delimiter should be the 3rd '#' so we can back up to the 2nd
                    if (message.Count(x => x == '#') == 4)
                    {
                        int index = message.IndexOf('#');
                        index = message.IndexOf('#', index + 1);
                        StringBuilder hackedInstance = new StringBuilder(message, 256);
                        hackedInstance[index] = '/';
                        if (NativeMethods.INSTALL_DEVICE_DRIVER(DeviceList.ConvertDeviceInstanceId(hackedInstance.ToString()), Logging.GetAppPath(true) + @"\FlashBoot\FlashBoot.inf", mBackupConfig.ConfigSettings) == IntPtr.Zero)
                        {
                            mServerLog.LogError("InstallRemovableMediaDriver: retry succeeded -> " + hackedInstance.ToString());
                        }
                        else
                        {
                            messageToSend = "/Error";
                            mServerLog.LogError("InstallRemovableMediaDriver: retry failed -> " + hackedInstance.ToString());
                        }
                    }
                }

                // Unless the retry failed, UninstallRemovableMediaDriver then runs for the same
                // device before the reply is sent.
                if (messageToSend != "/Error")
                {
                    UninstallRemovableMediaDriver(message);
                }
                PipeServer.MessageStruct messageResponse = new PipeServer.MessageStruct();
                messageResponse.id = (PipeServer.MessageFlag)PipeServer.MessageFlag.InstallRemovableMediaDriver1;
                messageResponse.message = messageToSend;
                mServicePipe.SendMessage(messageResponse);
                mServerLog.LogText(@"SendMessage=RemovableMediaDriverDone");
            });
            thrd.Start();
        }

        public void UninstallRemovableMediaDriver(string message)
        {
            try
            {
                string instance = @"SYSTEM\CurrentControlSet\Enum\" + DeviceList.ConvertDeviceInstanceId(message);
                using (RegistryKey localInstanceKey = Registry.LocalMachine.OpenSubKey(instance, false))
                {
                    if (localInstanceKey != null)
                    {
                        // The INF name is cut from DeviceDesc starting after its first character
                        // and ending at "inf". For "@oem12.inf,…", IndexOf("inf") is 7, so
                        // Substring(1, 9) gives "oem12.inf". The driver is uninstalled only when
                        // that file exists in the Windows INF folder.
                        string infName = (string)localInstanceKey.GetValue("DeviceDesc");
                        if (infName != null)
                        {
                            infName = infName.Substring(1, infName.IndexOf("inf") + 2);
                            instance = GetSpecialFolderPath.GetWindowsFolder() + @"\INF\" + infName;
                            if (File.Exists(instance))
                            {
                                NativeMethods.UNINSTALL_DEVICE_DRIVER(infName, mBackupConfig.ConfigSettings);
                            }
                            else
                            {
                                mServerLog.LogText("SendMessage: Error accessing FlashBoot INF -> UninstallDriverDone");
                            }
                        }
                        else
                        {
                            mServerLog.LogText("SendMessage: Error accessing FlashBoot Owner -> UninstallDriverDone");
                        }
                    }
                    else
                    {
                        mServerLog.LogText("SendMessage: Error accessing FlashBoot registry -> UninstallDriverDone");
                    }
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogError(@"UninstallRemovableMediaDriver: Exception=" + comException.Message);
            }
        }

        public void SetDeviceWriteCacheSetting(DeviceList deviceList, uint setting)
        {
            IntPtr device = IntPtr.Zero;
            try
            {
                DeviceList.BackupDevice internalHardDrive = deviceList.mBackupDevice;
                // The device struct is marshalled into unmanaged memory 400 bytes larger than its
                // size. The finally block frees it even when the native call throws.
                device = Marshal.AllocHGlobal(Marshal.SizeOf<DeviceList.BackupDevice>(deviceList.mBackupDevice) + 400);
                Marshal.StructureToPtr(internalHardDrive, device, false);
                NativeMethods.SET_DEVICE_WRITECACHE_SETTING(device, setting, mBackupConfig.ConfigSettings);
                // Only 2 is logged as turning the write cache on; every other value is logged as
                // off.
                if (setting == 2)
                {
                    mServerLog.LogText("SetDeviceWriteCacheSetting: USB write cache policy turned ON for=" + deviceList.mBackupDevice.accessString);
                }
                else
                {
                    mServerLog.LogText("SetDeviceWriteCacheSetting: USB write cache policy turned OFF for=" + deviceList.mBackupDevice.accessString);
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogError("SetDeviceWriteCacheSetting: Exception error switching write cache setting=" + comException.Message);
            }
            finally
            {
                if (device != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(device);
                }
                mServerLog.LogText("SetDeviceWriteCacheSetting -> SET_DEVICE_WRITECACHE_SETTING device memory released");
            }
        }

        public void StopWatcher()
        {
            // Only watchers are stopped. mWatcherJobHash keeps its entries until WatchBackupJobs
            // replaces it, and the watch flags are cleared through the shared ItemArray.
            lock (watcherLock)
            {
                mServerLog.LogText(@"StopWatcher: Stopping file watcher");
                try
                {
                    if (mWatcherJobHash != null)
                    {
                        foreach (SetData jobData in GetJobs())
                        {
                            if (jobData.ItemArray != null)
                            {
                                // Each item has its own try, so a failing watcher is logged and
                                // the remaining items are still disabled, unsubscribed and
                                // disposed.
                                for (int item = 0; item < jobData.numberItems; item++)
                                {
                                    if (jobData.ItemArray[item].watcher != null)
                                    {
                                        try
                                        {
                                            mServerLog.LogText(@"StopWatcher: Stopped path=" + jobData.ItemArray[item].watcher.mSourcePath);
                                            jobData.ItemArray[item].watch = false;
                                            jobData.ItemArray[item].watcher.EnableRaisingEvents = false;
                                            jobData.ItemArray[item].watcher.Created -= TurboWatcher_Created;
                                            jobData.ItemArray[item].watcher.Changed -= TurboWatcher_Changed;
                                            jobData.ItemArray[item].watcher.Renamed -= TurboWatcher_Renamed;
                                            jobData.ItemArray[item].watcher.Dispose();
                                        }
                                        catch (Exception comException)
                                        {
                                            mServerLog.LogError(@"StopWatcher: Loop exception=" + comException.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception comException)
                {
                    mServerLog.LogError(@"StopWatcher: Exception=" + comException.Message);
                }
            }
        }

        public bool WatchBackupJobs()
        {
            // Returns true unless an exception occurs. An exception can leave mWatcherJobHash
            // partly filled.
            bool bret = false;

            lock (watcherLock)
            {
                mServerLog.LogText(@"WatchBackupJobs: Starting file watcher");
                try
                {
                    //---------------------------------------------------
                    // Stop watcher, just in case a backup is in progress
                    //---------------------------------------------------
                    StopWatcher();
                    // The old table is replaced only after the previous watchers were stopped, so
                    // no watcher stays active without an entry.
                    mWatcherJobHash = new Hashtable();

                    //---------------------------------------------------
                    // Check for backup jobs
                    //---------------------------------------------------
                    if (mBackupConfig.NumberJobs > 0)
                    {
                        foreach (BackupConfig.JobData job in mBackupConfig.GetBackupJobs())
                        {
                            //---------------------------------------------------
                            // Scheduled tasks or post initial backup real times tasks
                            //---------------------------------------------------
                            if (job.Schedule.IsDataBackup || job.isInitialBackupComplete)
                            {
                                //---------------------------------------------------
                                // Check for a Data job (vhd and file watch not supported)
                                //---------------------------------------------------
                                if (!job.Schedule.IsVhdSystemBackup && job.Schedule.IsBackupMonitoring)
                                {
                                    SetData backupData = default(SetData);
                                    backupData.watch = false;
                                    backupData.numberItems = job.numItems;
                                    if (job.numItems > 0)
                                    {
                                        backupData.ItemArray = new ItemData[job.numItems];
                                        int itemsWatched = 0;
                                        for (int ctr = 0; ctr < job.numItems; ctr++)
                                        {
                                            backupData.ItemArray[ctr].watch = false;
                                            string sourcePath = job.ItemArray[ctr].mSourcePath;
                                            string spath = sourcePath;
                                            string spat = "*.*";
                                            // A wildcard after the first character splits the item
                                            // into folder and pattern, so "C:\Docs\*.txt" gives
                                            // folder "C:\Docs\" and filter "*.txt". A plain file
                                            // "C:\a\b.doc" gives folder "C:\a" and filter "b.doc".
                                            // Anything else is watched as a folder with "*.*".
                                            int wildcard = sourcePath.IndexOf(@"*");
                                            if (wildcard > 0)
                                            {
                                                spat = sourcePath.Substring(wildcard);
                                                spath = sourcePath.Remove(wildcard);
                                            }
                                            else if (File.Exists(spath))
                                            {
                                                spat = Path.GetFileName(spath);
                                                spath = Path.GetDirectoryName(spath);
                                            }

                                            // A watcher is created only when the folder exists and
                                            // the item's letter is assigned to the target; other
                                            // items keep watch false and a null watcher.
                                            if (Directory.Exists(spath) && job.ItemArray[ctr].IsLetterAssignedToTarget)
                                            {
                                                backupData.setGuid = job.setGuid;
                                                backupData.ItemArray[ctr].watcher = new TurboWatcher();
                                                // 32768 bytes gives the watcher more room for queued
                                                // change notifications between event deliveries.
                                                backupData.ItemArray[ctr].watcher.InternalBufferSize = 32768;
                                                backupData.ItemArray[ctr].watcher.mSetGuid = job.setGuid;
                                                backupData.ItemArray[ctr].watcher.mItemNum = ctr;
                                                backupData.ItemArray[ctr].watcher.mSourcePath = spath;
                                                backupData.ItemArray[ctr].watcher.mDestPath = job.ItemArray[ctr].mDestPath;
                                                backupData.ItemArray[ctr].watcher.mCopyPermissions = job.Schedule.IsSystemBackup;
                                                mServerLog.LogText(@"WatchBackupJobs: Source path=" + backupData.ItemArray[ctr].watcher.mSourcePath);
                                                mServerLog.LogText(@"WatchBackupJobs: Target path=" + backupData.ItemArray[ctr].watcher.mDestPath);
                                                //-----------------------------------------
                                                // Enable (or not) the realtime file watcher
                                                //-----------------------------------------
                                                backupData.ItemArray[ctr].watcher.mCdp = job.Schedule.IsRealTimeBackup;
                                                backupData.ItemArray[ctr].watcher.Path = spath;
                                                backupData.ItemArray[ctr].watcher.Filter = spat;
                                                backupData.ItemArray[ctr].watcher.IncludeSubdirectories = true;
                                                // Only name, folder and size changes raise events,
                                                // and only Created, Changed and Renamed are handled.
                                                backupData.ItemArray[ctr].watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
                                                backupData.ItemArray[ctr].watcher.Created += TurboWatcher_Created;
                                                backupData.ItemArray[ctr].watcher.Changed += TurboWatcher_Changed;
                                                backupData.ItemArray[ctr].watcher.Renamed += TurboWatcher_Renamed;
                                                if (job.Schedule.IsDataBackup)
                                                {
                                                    // Only data backups get a version database, which
                                                    // the event handlers pass on to ChangedThread as the
                                                    // versioning delegate.
                                                    backupData.ItemArray[ctr].watcher.mFileVersionDb = new SQLiteFileVersions(((ShortGuid)job.setGuid).ToString(), false, mServerLog);
                                                }
                                                backupData.ItemArray[ctr].watcher.EnableRaisingEvents = true;
                                                backupData.ItemArray[ctr].watch = true;
                                                itemsWatched++;
                                            }
                                        }

                                        // The job counts as watched when at least one of its items
                                        // has a watcher.
                                        backupData.watch = (itemsWatched > 0) ? true : false;
                                    }
                                    mWatcherJobHash[backupData.setGuid] = backupData;
                                }
                            }
                        }
                    }

                    bret = true;
                }
                catch (Exception comException)
                {
                    mServerLog.LogError(@"WatchBackupJobs Exception: " + comException.Message);
                }
            }
            return bret;
        }

        public static void CheckShadowCopyServices()
        {
            RegistryKey localMachine32RegKey = null;
            try
            {
                // WinPE is detected by whether this key can be opened for writing; a key that
                // cannot be opened, even because access is denied, counts as not WinPE.
                // ConfigWinPE is only ever set to true here.
                localMachine32RegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\WinPE", true);
            }
            catch (Exception)
            {
                localMachine32RegKey = null;
            }

            if (localMachine32RegKey != null)
            {
                mBackupConfig.ConfigWinPE = true;
            }

            // Outside WinPE both shadow copy services are set to demand start and started.
            if (!mBackupConfig.ConfigWinPE)
            {
                StartService("swprv", NativeMethods.SERVICE_DEMAND_START);
                StartService("VSS", NativeMethods.SERVICE_DEMAND_START);
            }
        }
        public static bool StartService(string serviceName, uint mode)
        {
            ServiceController svc = null;
            try
            {
                // Check whether the service is already running
                svc = new ServiceController(serviceName);
                if (svc.Status == ServiceControllerStatus.Running)
                {
                    mServerLog.LogText(@"StartService: Service already running -> " + serviceName);
                    return true;
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogError(@"StartService: Exception error initializing service -> " + comException.Message);
                return false;
            }

            mServerLog.LogText(@"StartService: Service not running, attempting to start -> " + serviceName);

            try
            {
                // A failed start-type change is only logged; the start is still attempted.
                if (!NativeMethods.ChangeServiceConfig(svc.ServiceHandle, NativeMethods.SERVICE_NO_CHANGE, mode, NativeMethods.SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null))
                {
                    mServerLog.LogError(@"StartService: ChangeServiceConfig error -> " + Marshal.GetLastWin32Error().ToString());
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogError(@"StartService: Exception error changing service configuration -> " + comException.Message);
                return false;
            }

            try
            {
                // The service gets 5 seconds to reach Running; a timeout throws and returns false.
                TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
                svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                mServerLog.LogText(@"StartService: Service successfully started -> " + serviceName);
            }
            catch (Exception comException)
            {
                mServerLog.LogError(@"StartService: Exception error starting service -> " + comException.Message);
                return false;
            }

            return true;
        }

        public static void StartDeviceWatcher()
        {
            // RegisterHidNotification is invoked on Form1's UI thread, and only once its window
            // handle exists. Retries are counted only when an exception occurs, at 100 ms each for
            // at most 50 tries. While the handle does not exist and nothing throws, the loop keeps
            // polling.
            int tries = 50;
            while (tries > 0)
            {
                try
                {
                    if (Form1.Instance.IsHandleCreated)
                    {
                        Form1.Instance.Invoke(new DeviceWatcherDelegate(Form1.Instance.RegisterHidNotification), new object[] { true });
                        break;
                    }
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(100);
                    tries--;
                }
            }
        }

        public static void StopDeviceWatcher()
        {
            // No handle check here: Invoke throws while the handle does not exist, and each such
            // failure costs one of 50 tries with a 100 ms wait.
            int tries = 50;
            while (tries > 0)
            {
                try
                {
                    Form1.Instance.Invoke(new DeviceWatcherDelegate(Form1.Instance.RegisterHidNotification), new object[] { false });
                    break;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(100);
                    tries--;
                }
            }
        }

        public static void IncludeLargeFiles(bool includeLargeFiles)
        {
            // A static setting read by ChangedThread work items, so it affects every job and every
            // watcher at once.
            ChangedThread.mLargeFilesForInc = includeLargeFiles;
        }

        public static void CheckCancelledSubscriptions(object stateInfo)
        {
            try
            {
                // Runs daily. A deactivated install removes the subscription when the trial has
                // not expired and then kills the server's own process. An installed or reinstalled
                // status removes an expired trial marker.
                APIAccess.InstallStatus status = new APIAccess.CheckSubscription().IsValidSubscription("");
                if (status == APIAccess.InstallStatus.Deactivated)
                {
                    if (!SoftwareTrial.IsTrialExpired)
                    {
                        SoftwareTrial.RemoveSubscription();
                    }
                    Process.GetCurrentProcess().Kill();
                }
                else if (status == APIAccess.InstallStatus.Installed || status == APIAccess.InstallStatus.Reinstall)
                {
                    if (SoftwareTrial.IsTrialExpired)
                    {
                        SoftwareTrial.RemoveTrial();
                    }
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogText(@"CheckForBackupsDuringPause: Exception error=" + comException.Message);
            }
        }

        public static void CheckForBackupsDuringPause(object stateInfo)
        {
            try
            {
                // Runs every minute. It does nothing while a backup runs or the pause queue is
                // empty. Items of scheduled jobs move into the schedule queue, and then the paused
                // items of every job are purged, so real-time jobs' paused items are dropped
                // without being moved.
                if ((!mBackupInProgress) && !mDbPause.IsEmpty())
                {
                    foreach (BackupConfig.JobData job in mBackupConfig.GetBackupJobs())
                    {
                        if (!job.Schedule.IsRealTimeBackup)
                        {
                            try
                            {
                                if (!mDbPause.IsEmpty())
                                {
                                    mDbPause.TransferDatebaseItems(job.setGuid, SqlDatabaseType.Schedule);
                                }
                            }
                            catch (Exception comException)
                            {
                                mServerLog.LogText(@"CheckForBackupsDuringPause: TransferDatebaseItems for scheduled backup items exception error=" + comException.Message);
                            }
                        }
                        mDbPause.PurgeSqlItemsInJob(job.setGuid, SqlDatabaseType.Pause);
                    }
                }
            }
            catch (Exception comException)
            {
                mServerLog.LogText(@"CheckForBackupsDuringPause: Exception error=" + comException.Message);
            }
        }
        private void TurboWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Each event becomes a queue item with the new path, the item's destination, job GUID,
            // item number and permission flag. The work goes to the thread pool so the watcher's
            // event thread returns quickly. A version delegate is passed only when the watcher has
            // a version database.
            TurboWatcher watcher = (TurboWatcher)sender;
            SQLiteFileItem file = new SQLiteFileItem(null, e.FullPath, 0, watcher.mDestPath, null, 0, watcher.mSetGuid, watcher.mItemNum, watcher.mCopyPermissions, 0);
            ThreadPool.QueueUserWorkItem(new WaitCallback(new ChangedThread(WatcherChangeType.Changed, file, watcher.mCdp, watcher.mFileVersionDb == null ? (FileVersionDelegate)null : (FileVersionDelegate)watcher.mFileVersionDb.AccessVersions).ThreadProc));
        }

        private void TurboWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Handled the same way as a change but tagged Created, with no old path.
            TurboWatcher watcher = (TurboWatcher)sender;
            SQLiteFileItem file = new SQLiteFileItem(null, e.FullPath, 0, watcher.mDestPath, null, 0, watcher.mSetGuid, watcher.mItemNum, watcher.mCopyPermissions, 0);
            ThreadPool.QueueUserWorkItem(new WaitCallback(new ChangedThread(WatcherChangeType.Created, file, watcher.mCdp, watcher.mFileVersionDb == null ? (FileVersionDelegate)null : (FileVersionDelegate)watcher.mFileVersionDb.AccessVersions).ThreadProc));
        }

        private void TurboWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Renames also carry the old full path as the item's first argument, which the other
            // two handlers leave null.
            TurboWatcher watcher = (TurboWatcher)sender;
            SQLiteFileItem file = new SQLiteFileItem(e.OldFullPath, e.FullPath, 0, watcher.mDestPath, null, 0, watcher.mSetGuid, watcher.mItemNum, watcher.mCopyPermissions, 0);
            ThreadPool.QueueUserWorkItem(new WaitCallback(new ChangedThread(WatcherChangeType.Renamed, file, watcher.mCdp, watcher.mFileVersionDb == null ? (FileVersionDelegate)null : (FileVersionDelegate)watcher.mFileVersionDb.AccessVersions).ThreadProc));
        }
    }
}
