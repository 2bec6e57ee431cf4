/*
 * Runs one backup job end to end and prepares backup devices for it. LaunchScheduledBackup
 * resolves source and target devices, copies files by full scan or from the queued change list,
 * uses a volume shadow copy for open files, writes a report row, updates queue databases and backs
 * up the registry for system jobs. Its cleanup phase builds boot menus, detaches VHDs, sends
 * totals to the monitor and restarts the watcher or the process. The partitioning methods marshal
 * device records into unmanaged buffers for native calls and push any new target signature into
 * the device list, partition list and job XML files. Backup kind flags sit in one static field
 * that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Xml;
using System.ServiceProcess;

using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using static BackupUtilities.PipeServer;
using Microsoft.Win32;
using BackupEngine;
using SqlItemQueue;

namespace BackupServer
{
    class ScheduledBackup
    {
        /// <summary>
        /// Bit flags that can be combined, stored in the static mBackupAttrib field. Each IsXxx
        /// property below reads or toggles exactly one bit. For example, a VHD system backup with
        /// shutdown holds System | Vhd | Shutdown = 0x31. None (0) means no kind is chosen, which
        /// is the state after the default constructor.
        /// </summary>
        [Flags]
        public enum BackupAttributes : System.UInt32
        {
            None = 0x00,
            System = 0x01,
            Data = 0x02,
            Full = 0x04,
            Incremental = 0x08,
        	Vhd = 0x10,
            Shutdown = 0x20
        }

        // Callback to inform the Watcher that the Write Cache Enabled setting has changed
        public delegate void ChangeWriteCacheDelegate(DeviceList deviceList, uint setting);
        public static ChangeWriteCacheDelegate mWriteCacheCallback = null;

        /// <summary>
        /// Callback with no arguments that restarts the watcher at the end of
        /// LaunchScheduledBackup. Its bool result is ignored there.
        /// </summary>
        public delegate bool StartWatcherDelegate();
        /// <summary>
        /// Static, so one callback serves every instance. When it is still null at the end of a
        /// backup, the watcher is not restarted through it and an error is logged instead.
        /// </summary>
        public static StartWatcherDelegate mStartWatcherCallback = null;

        /// <summary>
        /// Only passed on to the error report when the target device is not connected. It does not
        /// change how the backup runs.
        /// </summary>
        private bool IsScheduledBackup = false;

        /// <summary>
        /// Both are static references to the shared singletons. Every instance and every call in
        /// this class reads and changes the same configuration and engine counters.
        /// </summary>
        public static BackupConfig mBackupConfig = BackupConfig.Instance;
        public static BackupObject mBackupEngine = BackupObject.Instance;

        // Indicates the type of backup running fulfilled by the ScheduledBackup object
        private static ScheduledBackup.BackupAttributes mBackupAttrib = ScheduledBackup.BackupAttributes.None;

        /// <summary>
        /// When true and the backup ends with any status other than success, the cleanup phase
        /// removes the data vault partition from the resolved backup device.
        /// </summary>
        private bool IsInitialDataVault = false;

        /// <summary>
        /// Clears every kind flag, including the shared static bits. Creating an instance while
        /// another is running a backup therefore changes what that running backup sees.
        /// </summary>
        public ScheduledBackup()
        {
            IsFullSystemBackup = false;
            IsFullDataBackup   = false;
            IsIncrementalBackup = false;
            IsScheduledBackup = false;
            IsInitialDataVault = false;

            // mBackupLog is static, so each constructor replaces the logger used by all instances.
            mBackupLog = new Logging(Logging.LogFile.Backup);
        }

        /// <summary>
        /// Sets the kind flags from the arguments. Incremental is set only when neither full flag
        /// is given.
        /// </summary>
        public ScheduledBackup(bool fullSystemBackup, bool fullBackup, bool isScheduled, bool isInitialDataVault)
        {
            IsFullSystemBackup = fullSystemBackup;
            IsFullDataBackup = fullBackup;
            // Example: fullSystemBackup=false and fullBackup=false gives IsIncrementalBackup=true;
            // if either is true, the incremental bit is cleared.
            IsIncrementalBackup = (IsFullDataBackup || IsFullSystemBackup) ? false : true;
            IsScheduledBackup = isScheduled;
            IsInitialDataVault = isInitialDataVault;

            mBackupLog = new Logging(Logging.LogFile.Backup);
        }

        /// <summary>
        /// Static logger for the backup log file. It is assigned in both constructors, so static
        /// callers need at least one instance to have been created first.
        /// </summary>
        public static Logging mBackupLog;

        /// <summary>
        /// True when the System bit is set in the shared attribute flags.
        /// </summary>
        public bool IsFullSystemBackup
        {
            get { return ((mBackupAttrib & ScheduledBackup.BackupAttributes.System) == ScheduledBackup.BackupAttributes.System); }
            set
            {
                // The setter only touches the bit when the value actually changes, so setting the
                // same value twice leaves the other bits as they are. The four properties below
                // follow the same pattern for their own bits.
                if (value && !IsFullSystemBackup)
                {
                    mBackupAttrib |= ScheduledBackup.BackupAttributes.System;
                }
                else if (!value && IsFullSystemBackup)
                {
                    mBackupAttrib &= ~ScheduledBackup.BackupAttributes.System;
                }
            }
        }

        /// <summary>
        /// True when the Full bit is set. The constructor uses this together with
        /// IsFullSystemBackup to decide the incremental bit.
        /// </summary>
        public bool IsFullDataBackup
        {
            get { return ((mBackupAttrib & ScheduledBackup.BackupAttributes.Full) == ScheduledBackup.BackupAttributes.Full); }
            set
            {
                if (value && !IsFullDataBackup)
                {
                    mBackupAttrib |= ScheduledBackup.BackupAttributes.Full;
                }
                else if (!value && IsFullDataBackup)
                {
                    mBackupAttrib &= ~ScheduledBackup.BackupAttributes.Full;
                }
            }
        }

        /// <summary>
        /// True when the Incremental bit is set. LaunchScheduledBackup uses it to choose between
        /// the full folder scan and the queued list copy.
        /// </summary>
        public bool IsIncrementalBackup
        {
            get { return ((mBackupAttrib & ScheduledBackup.BackupAttributes.Incremental) == ScheduledBackup.BackupAttributes.Incremental); }
            set
            {
                if (value && !IsIncrementalBackup)
                {
                    mBackupAttrib |= ScheduledBackup.BackupAttributes.Incremental;
                }
                else if (!value && IsIncrementalBackup)
                {
                    mBackupAttrib &= ~ScheduledBackup.BackupAttributes.Incremental;
                }
            }
        }

        /// <summary>
        /// True when the Vhd bit is set. It switches device resolution to the VHD path, forces the
        /// target signature to be read from the job, and enables VHD-specific boot menu and detach
        /// steps.
        /// </summary>
        public bool IsVhdBackup
        {
            get { return ((mBackupAttrib & ScheduledBackup.BackupAttributes.Vhd) == ScheduledBackup.BackupAttributes.Vhd); }
            set
            {
                if (value && !IsVhdBackup)
                {
                    mBackupAttrib |= ScheduledBackup.BackupAttributes.Vhd;
                }
                else if (!value && IsVhdBackup)
                {
                    mBackupAttrib &= ~ScheduledBackup.BackupAttributes.Vhd;
                }
            }
        }

        /// <summary>
        /// True when the Shutdown bit is set. Only the overload with a shutdown argument sets it.
        /// Nothing else in this class reads it.
        /// </summary>
        public bool IsShutdownOption
        {
            get { return ((mBackupAttrib & ScheduledBackup.BackupAttributes.Shutdown) == ScheduledBackup.BackupAttributes.Shutdown); }
            set
            {
                if (value && !IsShutdownOption)
                {
                    mBackupAttrib |= ScheduledBackup.BackupAttributes.Shutdown;
                }
                else if (!value && IsShutdownOption)
                {
                    mBackupAttrib &= ~ScheduledBackup.BackupAttributes.Shutdown;
                }
            }
        }

        /// <summary>
        /// Path of the VHD used by a VHD backup. It is written only when a non-empty path is passed
        /// to the four-argument overload, so otherwise it keeps its previous value.
        /// </summary>
        string mVhdPath = string.Empty;

        /// <summary>
        /// Restarts the device watcher directly through the server. This is separate from
        /// mStartWatcherCallback, which is used on the normal completion path.
        /// </summary>
        private void StartWatcher()
        {
            BackupServer.StartDeviceWatcher();
        }

        /// <summary>
        /// Sets the shutdown and VHD kind bits, then runs the main overload.
        /// </summary>
        public void LaunchScheduledBackup(Guid jobGuid, bool isVersionPurge, bool shutdown, string vhdPath)
        {
            mBackupLog.LogText("LaunchScheduledBackup -> VHD Job Guid=" + jobGuid.ToString());

            IsShutdownOption = shutdown ? true : false;

            // VHD mode is on for any path other than the empty string. Because null is not equal
            // to string.Empty, a null path also turns it on and stores null in mVhdPath.
            IsVhdBackup = (vhdPath == string.Empty) ? false : true;

            if (IsVhdBackup)
            {
                mVhdPath = vhdPath;
            }

            LaunchScheduledBackup(jobGuid, isVersionPurge);
        }

        /// <summary>
        /// Runs the whole job: device resolution and checks, file copy, shadow copy handling,
        /// report and database updates, and the registry backup for system jobs, all inside a try.
        /// Its finally block handles data vault rollback, version purge, boot menus, VHD detach,
        /// statistics and the BackupComplete message. After that, log copying, volume locking and
        /// watcher restart run, and a last finally either restarts the process or resets the
        /// running-state flags. Returning early from the first try still runs its finally but skips
        /// everything after it.
        /// </summary>
        public void LaunchScheduledBackup(Guid jobGuid, bool isVersionPurge)
        {
            // Both start as the default DateTime. If the method returns before startTime is set,
            // the span computed later is zero. If it throws after startTime is set but before
            // stopTime is set, the span is large and negative.
            DateTime startTime = new DateTime();
            DateTime stopTime = new DateTime();

            // Created only when not in WinPE and the copy succeeded. IsShadowCopyNeeded being true
            // later implies it is non-null, which the dispose step relies on.
            ShadowCopy shadowCopy = null;

            bool IsShadowCopyNeeded = false;
            bool IsShadowCopyInitialized = false;

            uint filesWithErrors = 0;
            ulong bytesWithErrors = 0;

            uint shadowCopyFiles = 0;
            ulong shadowCopyBytes = 0;

            // Starts as success and is overwritten by the copy step, by the shadow copy and report
            // checks, and by the registry step. The cleanup phase bases its decisions on this
            // value.
            int backupStatus = PreBackup.SUCCESS_COMPLETE;

            mBackupLog.LogText("LaunchScheduledBackup -> Job Guid=" + jobGuid.ToString());

            DeviceList devices = null;

            try
            {
                // Get source and backup devices from device list.
                if (IsVhdBackup)
                {
                    // In VHD mode the device list is built from mVhdPath. Otherwise the two-flag
                    // constructor is used.
                    devices = new DeviceList(false, true, mVhdPath, false, mBackupLog);
                }
                else
                {
                    devices = new DeviceList(true, true, mBackupLog);
                }

                // The job list must be loaded before the lookup by jobGuid below. The letters
                // conversion then maps the stored device strings to drive letters.
                mBackupConfig.ReadBackupJobs(false); // Initialize backup job memory item
                devices.ConvertBackupJobItemsFromStringsToLetters();

                // When the source device cannot be resolved, its signature is taken from the job
                // configuration. If the job has none, only a full system backup is stopped; data
                // backups carry on without a source device.
                if (devices.mSourceDevice == null)
                {
                    devices.mSrcSignature = mBackupConfig[jobGuid].sourceSigniture;
                    if (devices.mSrcSignature != null)
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: Source device not set -> recovered");
                    }
                    else
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: Source device not set -> recovery failed");

                        if (IsFullSystemBackup)
                        {
                            backupStatus = PreBackup.ERROR_NO_DEVICE_CONNECTED;
                            StartWatcher();
                            // This return still runs the finally block below, with backupStatus
                            // set to the no-device code. It skips the log copy and watcher restart
                            // after that block, which is why StartWatcher is called first.
                            return;
                        }
                    }
                }

                // In VHD mode the target signature is always taken from the job configuration,
                // even when a backup device was resolved.
                if (devices.mBackupDevice == null || IsVhdBackup)
                {
                    devices.mDstSignature = mBackupConfig[jobGuid].targetSigniture;
                    if (devices.mDstSignature != null)
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: Backup device not set -> recovered");
                    }
                    else
                    {
                        mBackupLog.LogText("LaunchScheduledBackup: Backup device not set -> recovery failed");

                        if (IsFullSystemBackup)
                        {
                            backupStatus = PreBackup.ERROR_NO_DEVICE_CONNECTED;
                            StartWatcher();
                            // As with the source check, this return runs the outer finally with
                            // the no-device status and skips the trailing watcher restart, so the
                            // watcher is started here first.
                            return;
                        }
                    }
                }


                // Aborts when the job's target signature names a device that is in the list but
                // not connected. Two specific signature strings skip the check, and so does a
                // signature with no entry in the device list.
                if (mBackupConfig[jobGuid] != null && 
                		 mBackupConfig[jobGuid].targetSigniture != "0" && 
                		 mBackupConfig[jobGuid].targetSigniture != "0x87654321" && 
                		(devices[mBackupConfig[jobGuid].targetSigniture] != null && !devices[mBackupConfig[jobGuid].targetSigniture].IsDeviceConnected))
                {
                    BackupUtil.CreateErrorReport(ErrorCodes.NoDeviceConnected,
                                                 jobGuid,
                                                 IsIncrementalBackup,
                                                 IsScheduledBackup,
                                                 mBackupLog);

                    // These running-state flags are reset here because the trailing finally that
                    // normally resets them does not run after this return.
                    BackupServer.mBackupInProgress = false;
                    BackupData.mBackupCancelled = 0;
                    BackupData.mBackupPaused = 0;

                    backupStatus = PreBackup.ERROR_NO_DEVICE_CONNECTED;

                    mBackupLog.LogText("LaunchScheduledBackup: No Device Connected backup report successfully created");

                    StartWatcher();
                    return;
                }

                // USB boot is on when either the job schedule asks for it or the secure boot
                // setting is on.
                mBackupConfig.ConfigUsbBoot = mBackupConfig[jobGuid].Schedule.IsUsbBoot | mBackupConfig.ConfigSecureBootSoftware;

                mBackupLog.LogText("LaunchScheduledBackup: USB Boot setting=" + mBackupConfig.ConfigUsbBoot.ToString());

                UInt32 delFilesWithErrorsCount = 0;
                uint folderTotal = 0;

                UInt32 shaFilesWithErrorsCount = 0;
                UInt64 shaBytesWithErrors = 0;

                // ES_CONTINUOUS with ES_SYSTEM_REQUIRED keeps Windows from sleeping while this
                // thread runs the copy. The cleanup phase later sets ES_CONTINUOUS alone, which
                // clears the requirement.
                NativeMethods.SetThreadExecutionState(NativeMethods.EXECUTION_STATE.ES_CONTINUOUS | NativeMethods.EXECUTION_STATE.ES_SYSTEM_REQUIRED);

                // The duration shown to the user and stored in the report runs from here, so
                // device resolution time is not counted.
                startTime = DateTime.Now;

                // Reset the transfer statistics
                mBackupEngine.mFilesBackedUp = 0;
                // The engine counters are shared through the singleton and hold the totals of the
                // previous job until reset. The zero-byte checks, the report and the rate all read
                // these after the copy.
                mBackupEngine.mBytesBackedUp = 0;
                mBackupEngine.mFolderTotal = 0;

                // A full system or full data backup scans the source folders. An incremental
                // backup copies only what is listed in the BackupList database for this job.
                if (!IsIncrementalBackup)
                {
                    // ----------------------------------------
                    // Perform and record the full disk backup
                    // ----------------------------------------
                    backupStatus = mBackupEngine.BackupFolderFullScan(jobGuid,
                                                                ref filesWithErrors,
                                                                ref bytesWithErrors,
                                                                ref folderTotal);
                    mBackupLog.LogText("LaunchScheduledBackup -> BackupFolderFullScan completed");
                }
                else
                {
                    // The desktop notification is skipped for the cloning and secure boot setups.
                    if (!mBackupConfig.ConfigCloningSoftware && !mBackupConfig.ConfigSecureBootSoftware)
                    {
                        // Send the notifier
                        BackupUtil.SendBackupMonitorBubbleMessage("A backup has been initiated.");
                    }

                    // -------------------------
                    // Perform and record backup
                    // -------------------------
                    uint exisFiles = 0;
                    ulong exisBytes = 0;

                    // exisBytes is filled by the engine but is not used afterwards in this method.
                    backupStatus = mBackupEngine.BackupSqlList(SqlDatabaseType.BackupList, jobGuid, true,
                                                                ref filesWithErrors,
                                                                ref bytesWithErrors,
                                                                ref folderTotal,
                                                                ref delFilesWithErrorsCount,
                                                                ref exisBytes);
                    mBackupLog.LogText("LaunchScheduledBackup -> BackupSqlList completed");    
                }

                // Any status other than cancel or success skips the special folders and shadow
                // copy steps. Because IsShadowCopyInitialized then stays false, the later shadow
                // copy blocks are skipped as well.
                if(backupStatus == PreBackup.ERROR_OPERATION_CANCELLED_BY_USER)
                {
                    mBackupLog.LogError("LaunchScheduledBackup -> Backup cancelled by user");    
                }
                else if (backupStatus == PreBackup.SUCCESS_COMPLETE)
                {
                    // -------------------------------------
                    // If Full System Backup, perform
                    // other Windows directory functions
                    // -------------------------------------
                    if (IsFullSystemBackup)
                    {
                        // Only full system backups run the special Windows folder handling, and
                        // only after a successful copy.
                        mBackupEngine.CheckSpecialFolders(jobGuid);
                    }

                    // ---------------------------
                    // Process Shadow Copy Items
                    // ---------------------------
                    if (mBackupConfig.ConfigWinPE == false)
                    {
                        // Shadow copies are not used under WinPE. Elsewhere a system job always
                        // uses one, and other jobs use one only when the shadow copy object
                        // reports items that need it.
                        shadowCopy = new ShadowCopy(jobGuid);

                        IsShadowCopyNeeded = mBackupConfig[jobGuid].Schedule.IsSystemBackup || shadowCopy.IsShadowCopyNeeded();
                        if (IsShadowCopyNeeded == true)
                        {
                            // Start the Volume Shadow Copy service
                            BackupServer.StartService("swprv", 3);
                            // Both shadow copy related services are started before initialization,
                            // each with the same argument 3.
                            BackupServer.StartService("VSS", 3);

                            // Send message to start the backup monitor balloom tip
                            MessageStruct msg = new MessageStruct();
                            // Tells the monitor over the service pipe that a snapshot is being
                            // prepared, since initialization can take some time.
                            msg.id = MessageFlag.PreparingShadowCopy;
                            BackupServer.mServicePipe.SendMessage(msg);                    
                            mBackupLog.LogText("SendMessage=PreparingShadowCopy");

                            // The assignment inside the condition records the result, which gates
                            // the error list, OneDrive and excluded item steps below.
                            if ((IsShadowCopyInitialized = shadowCopy.InitializeShadowCopy(jobGuid, false)) == true)
                            {
                                mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy successful");    
                            }
                            else
                            {
                                mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy failed");    

                                // Try a different strategy on SC failure
                                if (IsFullSystemBackup)
                                {
                            		// For full system backups only, a failed first attempt is
                            		// followed by a 10 second pause and a second attempt with the
                            		// second argument set to true. Data backups get no retry.
                            		Thread.Sleep(10000);
                            		
                                    if ((IsShadowCopyInitialized = shadowCopy.InitializeShadowCopy(jobGuid, true)) == true)
                                    {
                                        mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy OS only retry successful");
                                    }
                                    else
                                    {
                                        mBackupLog.LogText("LaunchScheduledBackup -> InitializeShadowCopy OS only retry failed");    
                                    }
                                }
                                
                                if (!IsShadowCopyInitialized)
                                {
                                    // A snapshot that could not be created after any retry turns
                                    // the job into a failure with this status. This stops the
                                    // report from showing success and blocks the success-only
                                    // steps that follow.
                                    backupStatus = 271106;
                                }
                            }
                        }
                    }
                }

                // Runs only when a snapshot exists and the copy succeeded. The error list step is
                // further limited by the job's own isShadowCopyNeeded setting, which is separate
                // from the local flag.
                if ((mBackupConfig.ConfigWinPE == false) &&
                     backupStatus == PreBackup.SUCCESS_COMPLETE && 
                     IsShadowCopyInitialized == true)
                {
                    shadowCopyFiles = 0;
                    shadowCopyBytes = 0;

                    // The second argument to ShadowCopyErrorList is true only for incremental
                    // system backups. shaFilesWithErrorsCount and shaBytesWithErrors are stored in
                    // the report below.
                    if (mBackupConfig[jobGuid].isShadowCopyNeeded == true)
                    {
                        shaFilesWithErrorsCount = 0;
                        shaBytesWithErrors = 0;

                        // Get errors on shadow copy failure list
                        if (shadowCopy.ShadowCopyErrorList(jobGuid,
                                                            (IsIncrementalBackup && mBackupConfig[jobGuid].Schedule.IsSystemBackup),
                                                            ref shadowCopyFiles,
                                                            ref shadowCopyBytes,
                                                            ref shaFilesWithErrorsCount,
                                                            ref shaBytesWithErrors) != PreBackup.SUCCESS_COMPLETE)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: ShadowCopyErrorList failed");    
                        }
                        else
                        {
                            mBackupLog.LogText("LaunchScheduledBackup: ShadowCopyErrorList successful");    
                        }

                        // The OneDrive folder is only backed up if there are paths under it in the exclusions list
                        // Standard is not allowed to exclude, so a backup here is implicit.
                        try
                        {
                            // The OneDrive folder is copied whenever the professional setting is
                            // on. Otherwise it is copied only when the exclusion lookup for that
                            // folder path, with a trailing backslash, returns true. A failure here
                            // is logged and does not change backupStatus.
                            if (mBackupConfig.ConfigProfessionalSoftware ||
                                mBackupConfig[jobGuid].Exclusions.LookupExclusion("", BackupUtilities.Shared.GetSpecialFolderPath.GetSkyDriveFolder(mBackupLog) + @"\",
                                                            false, true) == true)
                            {
                                mBackupEngine.BackupOneDriveFolder(jobGuid);
                            }
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup -> Error checking OneDrive folder" + jobGuid.ToString() + " - ThreadProc Exception: " + ex.Message);                            
                        }
                    }
                }

                // Same gate as the block above. Only incremental system backups copy the watcher
                // items that came from system folder inclusions.
                if ((mBackupConfig.ConfigWinPE == false) && 
                     backupStatus == PreBackup.SUCCESS_COMPLETE && 
                     IsShadowCopyInitialized == true)
                {
                    // Optionally backup items included by Windows inclusions filters
                    // such as dll files that are open, but associated with windows backup
                    // --------------------------------------------------------------------
                    if (IsIncrementalBackup && mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                    {
                        // Next check for items included in the Watcher list that are
                        // a result of the inclusion hack (e.g., dlls, exe's etc.)
                        // from system folders (i.e., \Windows\*). Since there is no
                        // guarantee these items are backed up, backup any that are missing
                        // now at the end of the job.
                        // --------------------------------------------------------------
                        mBackupEngine.BackupExcludedWatcherItems(jobGuid);
                    }
                }

                // The inner catch already handles every exception from the report step, so a
                // report failure is only logged and does not change backupStatus.
                try
                {
                    try
                    {
                        // ----------------------------------------------------
                        // Change status to no files backedup if no files moved
                        // ----------------------------------------------------
                        if (mBackupEngine.mBytesBackedUp == 0 && mBackupEngine.mFilesBackedUp == 0)
                        {
                            // Example: nothing copied, with 3 list errors or at least one shadow
                            // copy error, sets status 10. Nothing copied with no errors leaves the
                            // status unchanged.
                            if (mBackupEngine.mListFileErrors != 0 || shaFilesWithErrorsCount != 0)
                            {
                                backupStatus = 10;
                            }
                        }

                        // stopTime is set only here. Together with startTime it forms both the
                        // report range and the duration and rate sent to the monitor.
                        stopTime = DateTime.Now;

                        // ---------------------------------------
                        // Create the reports history item
                        // ---------------------------------------
                        SqlItemQueue.SQLiteReportItem sqlReportItem = new SqlItemQueue.SQLiteReportItem(jobGuid, 
                                                                                                        startTime.ToShortDateString() + " " + startTime.ToLongTimeString(),
                                                                                                        stopTime.ToShortDateString() + " " + stopTime.ToLongTimeString(),
                                                                                                        (uint)((IsFullSystemBackup || IsFullDataBackup) ? 1 : 0),
                                                                                                        (uint)mBackupEngine.mFilesBackedUp,
                                                                                                        mBackupEngine.mBytesBackedUp,
                                                                                                        (uint)delFilesWithErrorsCount,
                                                                                                        (uint)shaFilesWithErrorsCount,
                                                                                                        shaBytesWithErrors,
                                                                                                        backupStatus);
                        // Adds one report row per run. The type field is 1 for full system or full
                        // data backups and 0 for incremental ones, and the status is the final
                        // backupStatus at this point.
                        SqlItemQueue.SQLiteReports sqlRptItem = new SqlItemQueue.SQLiteReports(SqlItemQueue.SqlDatabaseType.BackupReport, mBackupLog);
                        sqlRptItem.AccessDatabase(sqlReportItem, SqlItemQueue.DatabaseAccessType.Add, 0);
                        mBackupLog.LogText("LaunchScheduledBackup -> Backup report successfully created");  
                    }
                    catch (Exception ex) 
                    {
                        mBackupLog.LogError("LaunchScheduledBackup -> error finalizing backup report for guid#" + jobGuid.ToString() + " - ThreadProc Exception: " + ex.Message);                            
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup -> error finalizing realtime job report - ThreadProc Exception: " + ex.Message);
                }

                // Queue and history tables are updated only after a successful run outside
                // cloning. A full backup clears the job's queue and both link tables. An
                // incremental backup moves the realtime queue items into a link table and then
                // clears the backup queue.
                if (!mBackupConfig.ConfigCloningSoftware && backupStatus == PreBackup.SUCCESS_COMPLETE)
                {
                    if (IsFullSystemBackup || IsFullDataBackup)
                    {
                        try
                        {
                            SQLiteFiles bkHistory = new SQLiteFiles(false, mBackupLog);
                            // The database types are combined with |, so a single call purges all
                            // three tables for this job.
                            bkHistory.PurgeSqlItemsInJob(jobGuid, SqlDatabaseType.BackupQueus | SqlDatabaseType.BackupHLink | SqlDatabaseType.RealtimeHLink);
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: Error purging databases for full backup=" + ex.Message);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Delta files are all files sent to backup queue, in backup queue, or in history
                            // i.e., Everything in DB_V9_BACKUP_HISTORY_LINKS, plus anything in the queue
                            if (mBackupConfig[jobGuid].Schedule.IsRealTimeBackup)
                            {
                                // Realtime jobs move their queued items into the realtime link
                                // table; scheduled jobs, in the else branch, move them into the
                                // backup link table.
                                SQLiteFiles rtQueue = new SQLiteFiles(SqlItemQueue.SqlDatabaseType.RealtimeQueue, mBackupLog);
                                rtQueue.TransferDatebaseItems(jobGuid, SqlDatabaseType.RealtimeHLink);
                            }
                            else
                            {
                                SQLiteFiles rtQueue = new SQLiteFiles(SqlItemQueue.SqlDatabaseType.RealtimeQueue, mBackupLog);
                                rtQueue.TransferDatebaseItems(jobGuid, SqlDatabaseType.BackupHLink);
                            }

                            // Finally purge and transfer linked items
                            SQLiteFiles wpQueue = new SQLiteFiles(false, mBackupLog);
                            // The backup queue is purged only after the transfer, so items still
                            // queued are first recorded in the link table.
                            wpQueue.PurgeSqlItemsInJob(jobGuid, SqlDatabaseType.BackupQueus);
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: Error processing history list=" + ex.Message);
                        }
                    }
                }

                // The registry and boot configuration step runs only for successful jobs whose
                // schedule marks them as system backups, and it uses both resolved devices.
                if (backupStatus == PreBackup.SUCCESS_COMPLETE && mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                {
                    // -----------------------------------------
                    // Perform backup of boot registry
                    // -----------------------------------------
                    // Send message to start the backup monitor balloom tip
                    MessageStruct msg = new MessageStruct();
                    msg.id = MessageFlag.PerformingRegistryBackup;
                    BackupServer.mServicePipe.SendMessage(msg);                    
                    mBackupLog.LogText("SendMessage=PerformingRegistryBackup");

                    // Zero means not allocated, so the finally frees only the buffers that were
                    // actually allocated.
                    IntPtr sourceDev = IntPtr.Zero;
                    IntPtr backupDev = IntPtr.Zero;

                    // Set only after BACKUP_REGISTRY returns. A later exception from the OneDrive
                    // reset or partition letter step is logged but keeps the success status.
                    bool registrySuccess = false;

                    try
                    {
                        UInt32 hibernateSetting = 0;

                        // Convert source device to unamanaged memory
                        DeviceList.BackupDevice srcDev = devices.mSourceDevice;
                        // Each device record is copied into a buffer 400 bytes larger than its
                        // marshalled size. fDeleteOld is false because the buffer is freshly
                        // allocated and holds no earlier structure.
                        sourceDev = Marshal.AllocHGlobal(Marshal.SizeOf(srcDev) + 400);
                        Marshal.StructureToPtr(srcDev, sourceDev, false);

                        // Convert destination device to unamanaged memory
                        DeviceList.BackupDevice backDev = devices.mBackupDevice;
                        backupDev = Marshal.AllocHGlobal(Marshal.SizeOf(backDev) + 400);
                        Marshal.StructureToPtr(backDev, backupDev, false);

                        // --------------------------------------
                        // Hibernate off for workstation only
                        // --------------------------------------
                        hibernateSetting = mBackupConfig.ConfigSettings;
                        // Bit 0x8000 is added to the settings word only outside cloning, and only
                        // on Vista or on 32-bit Windows 8.
                        if (!mBackupConfig.ConfigCloningSoftware)
                        {
                            if (OSVersionInfo.IsWinVista || (OSVersionInfo.IsWin8 && !OSVersionInfo.Is64Bit))
                            {
                                hibernateSetting |= 0x8000;
                            }
                        }

                        // Automatic TPM unlock is requested only when BitLocker is enabled and TPM
                        // support is reported. Both values are logged.
                        bool cryptEnabled = mBackupConfig.BitLockerEnabled && mBackupConfig.BitLockerTpmSupport;

                        mBackupLog.LogText("LaunchScheduledBackup -> BitLocker Enabled=" + (mBackupConfig.BitLockerEnabled ? "YES" : "NO"));
                        mBackupLog.LogText("LaunchScheduledBackup -> Auto TPM Setting=" + (cryptEnabled == true ? "ON" : "OFF"));
                        
                        char vhdDrive = ' ';

                        if (IsVhdBackup)
                        {
                            try
                            {
                                // The VHD host drive is looked up through the system VHD job's
                                // signature, not through jobGuid. A lookup failure is logged and
                                // leaves the drive as a space.
                                vhdDrive = devices.mDriveLetterLookup[mBackupConfig[mBackupConfig.mSysVhdJobGuid].vhdSigniture];
                                // Only letters C to Z, in either case, are passed on. Example: 'E'
                                // is kept, while 'A' or an unset value becomes a space.
                                if ((vhdDrive >= 'C' && vhdDrive <= 'Z') || (vhdDrive >= 'c' && vhdDrive <= 'z'))
                                {
                                    mBackupLog.LogText("LaunchScheduledBackup -> VHD host pagefile drive=" + vhdDrive.ToString());
                                }
                                else
                                {
                                    vhdDrive = ' ';
                                }
                            }
                            catch (Exception ex)
                            {
                                mBackupLog.LogError("LaunchScheduledBackup -> vhdHost exception error " + ex.Message + " for guid#" + jobGuid.ToString() +
                                                    " executing BACKUP_REGISTRY");
                            }
                        }

                        // Backup Windows NT Registry and update BCD if Windows Vista or above
                        // bool NTRecovery specifies that only specific HIVES are backed up, 
                        // otherwise a full registry restore is conducted
                        NativeMethods.BACKUP_REGISTRY(sourceDev, backupDev,
                                                        false,
                                                        cryptEnabled, 
                                                        mBackupConfig.StartupBootMenuItemId,
                                                        hibernateSetting,
                                                        vhdDrive);

                        // Reaching this line means the native registry backup returned without
                        // throwing. Its return value, if any, is not checked.
                        mBackupLog.LogText("LaunchScheduledBackup -> BACKUP_REGISTRY completed");
                        registrySuccess = true;

                        // If OneDrive Personal is installed, and the backup is complete,
                        // Make sure that the OneDrive personal gets reset when the first logon occurs on the DRE
                        SetOneDriveReset();                        
                        // Removes the drive letters from the maintenance partitions of the backup
                        // device, which is identified by its signature and access string.
                        new PartitionList((((DeviceList.BackupDevice)devices.mBackupDevice).deviceSignature), mBackupLog).RemoveLettersFromMaintPartitions(((DeviceList.BackupDevice)devices.mBackupDevice).accessString);
                    }
                    catch (Exception ex)
                    {
                        // Only a failure before BACKUP_REGISTRY returned turns the job into
                        // BootUpdateFailed.
                        if (!registrySuccess)
                        {
                            backupStatus = (int)ErrorCodes.BootUpdateFailed;
                        }

                        mBackupLog.LogError("LaunchScheduledBackup -> BACKUP_REGISTRY exception error " + ex.Message + " for guid#" + jobGuid.ToString() +
                                                " executing BACKUP_REGISTRY");
                    }
                    finally
                    {
                        // Both buffers are freed even when marshalling or the native call throws,
                        // so no unmanaged memory is held after this step.
                        if (backupDev != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(backupDev);
                        }

                        if (sourceDev != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(sourceDev);
                        }

                        mBackupLog.LogText("LaunchScheduledBackup -> BACKUP_REGISTRY device memory released");
                    }
                }
            }
            catch (Exception ex) 
            {
                // Any exception that escapes the main steps also reports BootUpdateFailed,
                // whichever step threw it.
                backupStatus = (int)ErrorCodes.BootUpdateFailed;
                mBackupLog.LogError("LaunchScheduledBackup -> error for guid#" + jobGuid.ToString() + " - ThreadProc Exception: " + ex.Message);                            
            }
            finally
            {
                // --------------------------------------
                // If data vault creation was unsuccessful
                // remove the data vault if it exists
                // --------------------------------------
                if (backupStatus != PreBackup.SUCCESS_COMPLETE && IsInitialDataVault && devices != null && devices.mBackupDevice != null)
                {
                    // The new data vault partition is removed only for an initial data vault run
                    // that did not succeed and whose backup device is resolved. This includes the
                    // no-device return above.
                    mBackupLog.LogError("LaunchScheduledBackup -> FAILED BACKUP STATUS - REMOVING DATA VAULT!");
                    // Runs whenever the status is not success, including the no-device returns
                    // above, once a backup device was resolved. The partition is identified by the
                    // device signature and access string.
                    DeviceList.BackupDevice targetDevice = devices.mBackupDevice;
                    (new PartitionList(targetDevice.deviceSignature, mBackupLog)).RemoveDataVaultPartition(targetDevice.accessString);
                }

                // Being inside the finally places the version purge after the registry and
                // database steps. It runs only when requested and the job succeeded.
                try
                {
                    // Make sure version purge completes last
                    if (isVersionPurge && backupStatus == PreBackup.SUCCESS_COMPLETE)
                    {
                        // Send message to start the backup monitor balloom tip
                        MessageStruct msg = new MessageStruct();                    
                        msg.id = MessageFlag.PurgingVersions;
                        BackupServer.mServicePipe.SendMessage(msg);                    
                        mBackupLog.LogText("SendMessage=PurgingVersions");

                        mBackupConfig[jobGuid].PurgePreviousJobVersions();
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Purge versions exception error=" + ex.Message);
                }

                // -------------------------------
                // Create a boot menu if indicated
                // -------------------------------
                try
                {
                    // Boot menus and safe mode changes are made only for successful full system
                    // backups outside cloning.
                    if (IsFullSystemBackup && backupStatus == PreBackup.SUCCESS_COMPLETE && !mBackupConfig.ConfigCloningSoftware)
                    {
                        if (IsVhdBackup)
                        {
                        	// For VHD jobs a host start menu entry is created first from the VHD
                        	// path and the GPT state of the backup device. Its result is only
                        	// logged.
                        	bool isBackupGptDevice = devices.IsBackupDeviceGpt;
                            StartupBootMenu sbm = new StartupBootMenu(isBackupGptDevice, mVhdPath);

                            mBackupLog.LogError("LaunchScheduledBackup -> Create boot menu -> " + (IsVhdBackup ? mVhdPath : devices.mBackupDevice.deviceModel));
                            if (sbm.CreateVhdHostStartMenu(true))
                            {
                                mBackupLog.LogText("LaunchScheduledBackup -> Host boot menu succesfully created");
                            }
                            else
                            {
                                mBackupLog.LogText("LaunchScheduledBackup -> Host boot menu creation failed");
                            }
                        }

                        string product = string.Empty;

                        // product stays empty unless a boot menu is built. The safe mode step
                        // checks for empty and reads it then, so the attribute is read at most
                        // once.
                        if (mBackupConfig[jobGuid].Schedule.IsCreateBootMenu)
                        {
                            // The menu name is the Product value of the executing assembly's
                            // AssemblyProductAttribute.
                            product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;

                            bool isBackupGptDevice = devices.IsBackupDeviceGpt;

                            StartupBootMenu createMenu = IsVhdBackup ? new StartupBootMenu(product, isBackupGptDevice, mVhdPath) : new StartupBootMenu(product);

                            mBackupLog.LogText("LaunchScheduledBackup -> Create boot menu -> " + (IsVhdBackup ? mVhdPath : devices.mBackupDevice.deviceModel));
                            if (createMenu.CreateStartMenu())
                            {
                                mBackupLog.LogText("LaunchScheduledBackup -> Boot menu succesfully created");
                            }
                            else
                            {
                                mBackupLog.LogText("LaunchScheduledBackup -> Boot menu creation failed");
                            }
                        }

                        // Example: product "P" and target signature "S" give the argument "/Y
                        // /MENU P /TARGET S".
                        if (mBackupConfig[jobGuid].Schedule.IsBootSafeMode)
                        {
                            if (product == string.Empty)
                            {
                                product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;
                            }

                            BackupServer.ToggleSafeMode("/Y /MENU " + product + " /TARGET " + mBackupConfig[jobGuid].targetSigniture);
                        }
                    }

                    // VHDs are detached after every full system VHD run, whatever the status. With
                    // ransomware protection every attached VHD is detached; otherwise only
                    // mVhdPath is.
                    if (IsFullSystemBackup && IsVhdBackup)
                    {
                        try
                        {
                            if (mBackupConfig[jobGuid].Schedule.IsRansomwareProtection)
                            {
                                (new VhdAccess()).DetachAllVhds();
                            }
                            else
                            {
                                (new VhdAccess()).DetachVhd(mVhdPath, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: DetachVhd Exception=" + ex.Message);
                        }
                    }

                    // Set the disk drive to unshadow, or ignore backup
                    try
                    {
                        // After a successful run with ransomware protection, the process waits 5
                        // seconds and then marks the target drive through the server. For VHD jobs
                        // the drive is the VHD host, otherwise the job's target device.
                        if (mBackupConfig[jobGuid].Schedule.IsRansomwareProtection && backupStatus == PreBackup.SUCCESS_COMPLETE)
                        {
                            System.Threading.Thread.Sleep(5000);

                            // Indexing devices by a signature that is not in the list makes the
                            // access below throw, which the catch turns into a logged error.
                            string trgSig = IsVhdBackup ? devices[mBackupConfig[jobGuid].VhdHost].accessString : devices[mBackupConfig[jobGuid].targetSigniture].accessString;
                            string altSig = IsVhdBackup ? devices[mBackupConfig[jobGuid].VhdHost].alternateString : devices[mBackupConfig[jobGuid].targetSigniture].alternateString;

                            // BackupServer pipe will handle the request and send status back
                            // Set this to shadow backup only once - not needed on future backups
                            BackupServer.UpdateDisabledDevice(trgSig, altSig, 1, false);
            
                            mBackupLog.LogText("LaunchScheduledBackup Set Drive Shadow -> " + trgSig);
                        }
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: UpdateDisabledDevice Exception=" + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Create boot menu exception error=" + ex.Message);
                }

                // ---------------------------------------------
                // If first scheduled backup is successful
                // Remove the Windows drive secure drive startup 
                // tasks from scheduler task list
                // ---------------------------------------------
                try
                {
                    // Secure boot setups remove the schedule registered under Guid.Empty and then
                    // delete the product folder under Program Files.
                    if (mBackupConfig.ConfigSecureBootSoftware)
                    {
                        BackupScheduler scheduler = new BackupScheduler();
                        scheduler.RemoveBackupJobSchedule(Guid.Empty, false);

                        string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
                        string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;

                        // Example: company "C" and product "P" give the folder path Program
                        // Files\C\P.
                        string secureFolderPath = BackupUtilities.Shared.GetSpecialFolderPath.GetProgramFilesFolder() + @"\" + company + @"\" + product;
                        if (Alphaleonis.Win32.Filesystem.Directory.Exists(secureFolderPath))
                        {
                            BackupUtil.DelTree(secureFolderPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Remove secure drive folder and scheduled tasks=" + ex.Message);
                }

                try
                {
                    // When Windows is running from the backup drive after a full system backup,
                    // the original drive letters are restored using the Windows folder's drive
                    // letter and both devices' letters.
                    if(mBackupConfig.IsBackupDriveBooted && IsFullSystemBackup && devices != null && devices.mSourceDevice != null && devices.mBackupDevice != null)
                    {
                        mBackupConfig.ResetOriginalDrive(true, 
                                                         BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder()[0], 
                                                         devices.mSourceDevice.driveLetters,
                                                         devices.mBackupDevice.driveLetters);
                    }

                    // The snapshot is disposed whenever one was needed, even if its initialization
                    // failed. Failures are logged.
                    if (IsShadowCopyNeeded == true)
                    {
                        try
                        {
                            shadowCopy.DisposeShadowCopy();
                        }
                        catch (Exception ex)
                        {
                            mBackupLog.LogError("LaunchScheduledBackup: DisposeShadowCopy Exception=" + ex.Message);
                        }
                    }

                    // Send command to the service
                    TimeSpan displayTime = stopTime.Subtract(startTime);
                    // The duration is split into hour, minute and second parts joined by "&:&".
                    // For example 1h 5m 7s gives "01&:&05&:&07". Days are not included, and
                    // absolute values hide a negative span.
                    string sizeTime = String.Format("{0:D2}&:&{1:D2}&:&{2:D2}", Math.Abs(displayTime.Hours), Math.Abs(displayTime.Minutes), Math.Abs(displayTime.Seconds));

                    // minuteTime uses only the hour and minute parts. megaBytes is the byte total
                    // divided by 1,048,576.
                    Int32 minuteTime = ((displayTime.Hours * 60) + displayTime.Minutes);
                    Int32 megaBytes = (Int32)(mBackupEngine.mBytesBackedUp / (1024 * 1024));

                    string rate = string.Empty;
                    // Under a minute, the rate is 1 for fewer than 1024 bytes, and otherwise
                    // kilobytes divided by seconds (or by 1 when seconds is 0). Example: 3,072,000
                    // bytes in 30 s gives 3000 / 30 = "100".
                    if (minuteTime == 0)
                    {
                        if (mBackupEngine.mBytesBackedUp < 1024)
                        {
                            rate = "1";
                        }
                        else if (displayTime.Seconds == 0)
                        {
                            rate = ((Int32)((mBackupEngine.mBytesBackedUp / 1024) / 1)).ToString();
                        }
                        else
                        {
                            rate = ((Int32)(mBackupEngine.mBytesBackedUp / 1024) / displayTime.Seconds).ToString();
                        }
                    }
                    else
                    {
                        // A negative quotient can only come from a negative minuteTime. Setting
                        // megaBytes to minuteTime then makes the rate 1. Example: 1200 MB over 2h
                        // 5m gives 1200 / 125 = "9".
                        if ((megaBytes / minuteTime) < 0)
                        {
                            megaBytes = minuteTime;
                        }

                        rate = (megaBytes / minuteTime).ToString();
                    }
                    
                    // With no bytes copied the rate is always reported as 0, whatever branch ran
                    // above.
                    if (mBackupEngine.mBytesBackedUp == 0)
                    {
                        rate = "0";
                    }

                    mBackupLog.LogText("LaunchScheduledBackup: Backup time and rate determined");

                    // The last backup date is recorded only when data was actually copied and the
                    // user did not cancel, so failed runs that copied some bytes still count.
                    if(backupStatus != PreBackup.ERROR_OPERATION_CANCELLED_BY_USER && mBackupEngine.mBytesBackedUp != 0)
                    {
                        mBackupConfig.IsInitialBackupCompleted = true;
                        mBackupConfig[jobGuid].SetLastBackupDate();
                    }

                    // -----------------------------
                    // Get the user home drive key
                    // -----------------------------
                    string homeKey = string.Empty;
                    // Only cloning setups look up the Windows drive on the backup device and read
                    // its home encryption key for the completion message.
                    if (mBackupConfig.ConfigCloningSoftware)
                    {
                        char backupDriveLetter = '0'; 

                        StartupBootMenu sbmg = new StartupBootMenu(string.Empty);
                        sbmg.GetBackupWindowsDrive(ref backupDriveLetter);

                        EncryptionEngineAccess eeAccess = new EncryptionEngineAccess();
                        homeKey = eeAccess.GetWinHomeEncryptionKey(backupDriveLetter);
                    }

                    // A 1 second pause comes before the completion message.
                    Thread.Sleep(1000);

                    MessageStruct msg = new MessageStruct();
                    msg.id = MessageFlag.BackupComplete;
                    string additionalStuff = string.Empty;
                    // The message begins with "/GPT " for full system backups onto a GPT backup
                    // device.
                    if (IsFullSystemBackup && devices != null && devices.IsBackupDeviceGpt)
                    {
                        additionalStuff = "/GPT ";
                    }

                    // Fields are joined by "@": files, folders, bytes, time, rate, status. For
                    // example "/GPT 1,234@56@789012@01&:&05&:&07@9@" followed by the status. The
                    // n0 format uses the current culture's group separator.
                    additionalStuff = additionalStuff +
                                      mBackupEngine.mFilesBackedUp.ToString("n0") + "@" +
                                      mBackupEngine.mFolderTotal.ToString("n0") + "@" +
                                      mBackupEngine.mBytesBackedUp.ToString() + "@" +
                                      sizeTime + "@" + rate + "@" + 
                                      backupStatus.ToString();

                    if (homeKey != string.Empty)
                    {
                        additionalStuff = additionalStuff + " /HOMEKEY " + homeKey;    
                    }

                    msg.message = additionalStuff;

                    // The same BackupComplete message is sent twice, 2 seconds apart.
                    BackupServer.mServicePipe.SendMessage(msg);
                    Thread.Sleep(2000);
                    BackupServer.mServicePipe.SendMessage(msg);

                    mBackupLog.LogText("SendMessage=BackupComplete");

                    // Drops the system-required request set at the start, so Windows may sleep
                    // again.
                    NativeMethods.SetThreadExecutionState(NativeMethods.EXECUTION_STATE.ES_CONTINUOUS);

                    mBackupLog.LogText("LaunchScheduledBackup: System Transfer Complete");
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Files   = " + mBackupEngine.mFilesBackedUp.ToString("n0"));
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Folders = " + mBackupEngine.mFolderTotal.ToString("n0"));

                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Bytes   = " + mBackupEngine.mBytesBackedUp.ToString("n0") + " (" + BackupUtilities.ExtensionMethods.ToFileSize(mBackupEngine.mBytesBackedUp, 2) + ")");
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Time    = " + BackupUtil.ReplaceAll(sizeTime, "&", " "));
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Rate    = " + rate + " MB / Minute");
                    mBackupLog.LogText("LaunchScheduledBackup: Backup Total -> Status  = " + backupStatus.ToString());
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("LaunchScheduledBackup: Finally exception error=" + ex.Message);
                }
            }

            try
            {
                // Outside WinPE and cloning, no logs are copied and logsFolder stays null.
                string logsFolder = null;

                // -----------------------------
                // Copy log file to Windows PE
                // -----------------------------
                if (mBackupConfig.ConfigWinPE)
                {
                    // ------------------------------
                    // Move the desktop logs to RAM
                    // ------------------------------
                    try
                    {
                        // Under WinPE the target is the root of the Windows drive. Example:
                        // Windows folder on X gives "X:\", and files go to X:\ plus the product
                        // name.
                        logsFolder = BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder()[0].ToString() + @":\";
                        string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyProductAttribute), false)).Product;

                        // Only the standard platform also copies the user settings folder. The
                        // xml, db3 and log files are copied in every case.
                        if (Logging.GetPlatform() == Logging.Platform.Standard)
                        {
                            // Standard only
                            FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(true)) + (@"\" + Logging.mSoftwareSettingsName), logsFolder + product + @"\", null, mBackupLog);
                        }

                        // Shared - NON-User Settings
                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) + (@"\*.xml"), logsFolder + product + @"\", null, mBackupLog);

                        // SQL Database files
                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) + (@"\*.db3"), logsFolder + product + @"\", null, mBackupLog);

                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) + (@"\Logs\*.*"), logsFolder + product + @"\Logs\", null, mBackupLog);
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: Move log folder -> " + logsFolder + @":\exception error=" + ex.Message);
                    }
                }

                // --------------------------
                // Move the logs to desktop
                // --------------------------
                else if (mBackupConfig.ConfigCloningSoftware)
                {
                    // For cloning, the folder on the desktop named after the entry assembly's
                    // product is deleted first, so only the current files remain after the copy.
                    logsFolder = BackupUtilities.Shared.GetSpecialFolderPath.GetDesktopFolder() + @"\";
                    string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyProductAttribute), false)).Product;

                    // ----------------------
                    // Clear the Log Folder
                    // ----------------------
                    try
                    {
                        if (Alphaleonis.Win32.Filesystem.Directory.Exists(logsFolder + product))
                        {
                            Alphaleonis.Win32.Filesystem.Directory.Delete(logsFolder + product ,true) ;
                        }
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: Delete log folder exception error=" + ex.Message);
                    }

                    // Now Copy XML Files Back
                    if (Logging.GetPlatform() == Logging.Platform.Standard)
                    {
                        // Standard only
                        FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(true)) + (@"\" + Logging.mSoftwareSettingsName), logsFolder + product + @"\", null, mBackupLog);
                    }

                    // Shared
                    FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) + (@"\*.xml"), logsFolder + product + @"\", null, mBackupLog);

                    // Database Files
                    FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) + (@"\*.db3"), logsFolder + product + @"\", null, mBackupLog);

                    // Now Copy Log Files
                    FileRoutines.CopyFolder(Path.GetFullPath(Logging.GetAppPath(false)) + (@"\Logs\*.*"), logsFolder + product + @"\Logs\", null, mBackupLog);
                }

                // Volume locking, job reload and the watcher restart are skipped for cloning and
                // when Windows runs from the backup drive.
                if (!mBackupConfig.ConfigCloningSoftware && !mBackupConfig.IsBackupDriveBooted)
                {
                    // ----------------------------------------------------
                    // Lock the backup volumes if bitlocker has been set
                    // and bitlocker lock on compeletion equals true
                    // ----------------------------------------------------
                    try
                    {
                        // Volumes are locked only when BitLocker is on, locking on completion is
                        // set, ransomware protection is off and a backup device was resolved.
                        if(!mBackupConfig[jobGuid].Schedule.IsRansomwareProtection &&
                            mBackupConfig.BitLockerEnabled && 
                            mBackupConfig.BitLockerLockOnCompletion && 
                            devices.mBackupDevice != null)
                        {
                            (new EncryptionEngineAccess()).LockBackupDeviceVolumes(((DeviceList.BackupDevice)devices.mBackupDevice).driveLetters);
                        }
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: LockBackupDeviceVolumes exception error=" + ex.Message);
                    }

                    // ------------------------------------------
                    // Restart the Watcher Queue (FULL Backups)
                    // ------------------------------------------
                    mBackupConfig.ReadBackupJobs(true); // Initialize with new job list after adding info above
                    // The job list is reloaded with true after this run changed it, and the device
                    // strings are converted again before the watcher starts.
                    devices.ConvertBackupJobItemsFromStringsToLetters();

                    if (mStartWatcherCallback != null)
                    {
                        mStartWatcherCallback();
                    }
                    else
                    {
                        mBackupLog.LogError("LaunchScheduledBackup: Watcher not restarted on completion of backup! (mStartWatcherCallback = null)");
                    }
                }
            }
            catch (Exception ex)
            {
                mBackupLog.LogError("LaunchScheduledBackup: Trailing exception error=" + ex.Message);
            }
            finally
            {
                mBackupLog.LogText("LaunchScheduledBackup: Exit");

                // --------------------------------------------------------------
                // Restart the server to reclaim all memory 
                // and get rid of GDI objects that are failing to clean themselves up
                // Debugging turns this off so memory will not be lost
                // --------------------------------------------------------------
                if (mBackupConfig.ConfigBackupReadQueueEnabled && !Logging.IsDebuggingActive)
                {
                    // When the read queue is enabled and no debugger is active, the process waits
                    // 4 seconds, starts a new server with /RESTART unless BackupSettings is
                    // running, and then kills itself. The state resets below therefore never run
                    // in that case.
                    Thread.Sleep(4000);
                    
                    
                    mBackupLog.LogText("LaunchScheduledBackup: Restarting server for garbage collection");

                    if (!BackupUtil.IsProcessRunning("BackupSettings"))
                    {
                        // The new instance is not started while a process named BackupSettings is
                        // running, but the current process is still killed.
                        System.Diagnostics.Process.Start("BackupServer.exe", "/RESTART");
                    }

                    Process.GetCurrentProcess().Kill();
                }

                // Update running state
                BackupServer.mBackupInProgress = false;
                // These resets mirror the ones done before the no-device return: not running, not
                // paused, not cancelled, no current job.
                BackupServer.mPauseBackups = false;
                BackupData.mBackupPaused = 0;
                // There is a 500 ms gap between clearing the paused flag and clearing the
                // cancelled flag.
                Thread.Sleep(500);
                BackupData.mBackupCancelled = 0;
                BackupServer.mJobGuid = System.Guid.Empty;
                // The device watcher is started directly as well, in addition to any restart
                // through mStartWatcherCallback earlier.
                StartWatcher();
            }
            

            return;
        }

        /// <summary>
        /// Gets the default partition layout (getPartitionList=true) with drive exclusions, without
        /// a progress callback.
        /// </summary>
        public uint PartitionAndFormatDevice(Guid jobGuid, DeviceList deviceList, string driveExclusions, bool excMaint, bool isDataVault)
        {
            return PartitionAndFormatDevice(jobGuid, deviceList, true, null, driveExclusions, excMaint, false, isDataVault);
        }

        /// <summary>
        /// Partitions and formats the device (getPartitionList=false) with a progress callback and
        /// no drive exclusions.
        /// </summary>
        public uint PartitionAndFormatDevice(Guid jobGuid, DeviceList deviceList, NativeMethods.PartitionDevicePrgDelegate del, bool isEchs, bool isDataVault)
        {
            return PartitionAndFormatDevice(jobGuid, deviceList, false, del, null, false, isEchs, isDataVault);
        }

        /// <summary>
        /// Returns the native status. Any status except 0 or 1202 deletes the job's partition list
        /// file. A new signature reported by the native code is written into the device list,
        /// partition list and job files. Without resolved devices it returns NoDeviceConnected
        /// before any native call.
        /// </summary>
        public uint PartitionAndFormatDevice(Guid jobGuid, DeviceList deviceList, bool getPartitionList, NativeMethods.PartitionDevicePrgDelegate del, string driveExclusions, bool excMaint, bool isEchs, bool isDataVault)
        {
            IntPtr sourceDev = IntPtr.Zero;
            IntPtr backupDev = IntPtr.Zero;

            // Stays 1 if the native call is never reached or throws, so such cases count as
            // failures in the cleanup check.
            UInt32 status = 1;

            try
            {
                DeviceList.BackupDevice srcDev;
                DeviceList.BackupDevice bkpDev;

                // Devices already resolved in the list are used first. Otherwise the list is
                // searched by the job's signatures, but only for an empty job guid or a source
                // signature of "0".
                if (deviceList.mSourceDevice != null || deviceList.mBackupDevice != null)
                {
                    srcDev = deviceList.mSourceDevice;
                    bkpDev = deviceList.mBackupDevice;
                }
                else if (jobGuid == Guid.Empty || mBackupConfig[jobGuid].sourceSigniture == "0")
                {
                    // Use the random drive constructor
                    srcDev = deviceList[mBackupConfig[jobGuid].sourceSigniture];
                    // Both lookups go through the job configuration by jobGuid, which includes the
                    // empty guid case.
                    bkpDev = deviceList[(mBackupConfig[jobGuid].targetSigniture)];
                }
                else
                {
                    // This return runs the finally, which frees nothing since no buffers exist
                    // yet, and then skips the partition list deletion and the mJobGuid reset.
                    mBackupLog.LogText("PartitionAndFormatDevice: No devices found");
                    return (uint)ErrorCodes.NoDeviceConnected;
                }

                // Convert source device to unamanaged memory
                sourceDev = Marshal.AllocHGlobal(Marshal.SizeOf(srcDev) + 400);
                // The source buffer is always allocated. The backup buffer is allocated only for a
                // non-null backup device and stays IntPtr.Zero otherwise.
                Marshal.StructureToPtr(srcDev, sourceDev, false);

                if (bkpDev != null)
                {
                    // Convert destination device to unamanaged memory
                    backupDev = Marshal.AllocHGlobal(Marshal.SizeOf(bkpDev) + 400);
                    Marshal.StructureToPtr(bkpDev, backupDev, false);
                }

                // Extra bits are ORed into the configured settings word: 0x4000 for excMaint, 0x80
                // for isEchs and 0x40000 when Windows runs from the backup drive. For example,
                // with all three set, 0x40000 | 0x4000 | 0x80 = 0x44080 is added.
                UInt32 hibernateSetting = mBackupConfig.ConfigSettings;

                if (excMaint)
                {
                    hibernateSetting = hibernateSetting | 0x4000;
                }

                if (isEchs)
                {
                    hibernateSetting = hibernateSetting | 0x80;
                }

                if(mBackupConfig.IsBackupDriveBooted)
                {
                    hibernateSetting = hibernateSetting | 0x40000;
                }

                // The buffer holds 256 characters and starts with the same text it is compared
                // against after the native call. Any other text afterwards is treated as a new
                // signature written by the native code.
                StringBuilder backupSignature = new StringBuilder("00000000-0000-0000-0000-000000000000", 256);

                // Both branches pass the same buffers and settings word. Only the layout branch
                // can change isDataVault and DiskConvert.
                if(getPartitionList)
                {
                    if (mBackupConfig.IsBackupDriveBooted)
                    {
                        mBackupLog.LogText("PartitionAndFormatDevice: jobGuid=" + jobGuid.ToString());

                        if (jobGuid == Guid.Empty)
                        {
                            mBackupLog.LogText("PartitionAndFormatDevice: IsSystemBackup=" + mBackupConfig[jobGuid].Schedule.IsSystemBackup.ToString());
                        }

                        // When Windows runs from the backup drive, the isDataVault argument is
                        // logged and then replaced by the job's IsExtraDataDrive setting.
                        mBackupLog.LogText("PartitionAndFormatDevice: Data Vault exists=" + (isDataVault ? "TRUE" : "FALSE"));

                        // Fix issue where data disk is not detecting Data Vault
                        isDataVault = mBackupConfig[jobGuid].Schedule.IsExtraDataDrive;
                    }

                    // Get default partition structure in memory
                    BackupServer.DiskConvert = false;
                    // DiskConvert is cleared before the call and set only when a new signature
                    // comes back, so it reflects this call alone.
                    status = NativeMethods.GET_DEFAULT_PARTITION_STRUCTURE(sourceDev,
                                                                                backupDev,
                                                                                backupSignature,
                                                                                driveExclusions,
                                                                                isDataVault,
                                                                                hibernateSetting);

                    // A new EncryptionEngineAccess queries status after the layout call. Its
                    // result is not used here.
                    EncryptionEngineAccess encAccess = new EncryptionEngineAccess();
                    encAccess.GetStatus();

                    if (backupSignature.ToString() != "00000000-0000-0000-0000-000000000000")
                    {
                        // Got a new signature - notify server to update with the new signature
                        string newSig = backupSignature.ToString();

                        BackupServer.DiskConvert = true;
                        // The lower-case copy of the buffer is not used afterwards. The signature
                        // files are updated with newSig as returned, and only the log line lowers
                        // it.
                        backupSignature = new StringBuilder(backupSignature.ToString().ToLower());

                        mBackupLog.LogText("PartitionAndFormatDevice: GET_DEFAULT_PARTITION_STRUCTURE -> New signature=" + newSig.ToLower());
                        UpdateTargetDeviceSignature(bkpDev, newSig);
                        // 1202 marks a layout that came with a new signature. The cleanup check
                        // treats it like 0 and keeps the partition list file.
                        status = 1202;
                    }
                }
                else
                {
                    try
                    {
                        // A data vault run does not wipe the drive; every other run does.
                        bool wipeDrive = isDataVault ? false : true;
                        mBackupLog.LogText("PartitionAndFormatDevice: Wipe drive=" + (wipeDrive ? "TRUE" : "FALSE"));

                        // Set for the duration of the native format and cleared in the finally
                        // even if it throws. A thrown exception leaves status at 1.
                        BackupServer.mFormatInProgress = true;

                        status = NativeMethods.PARTITION_AND_FORMAT_DEVICE(sourceDev,
                                                                            backupDev,
                                                                            jobGuid.ToString(),
                                                                            backupSignature,
                                                                            hibernateSetting,
                                                                            wipeDrive,
                                                                            mBackupConfig.ConfigRealtimeMinVolSize,
                                                                            del);
                    }
                    catch (Exception ex)
                    {
                        mBackupLog.LogError("PartitionAndFormatDevice: Exception error deleting partition list=" + ex.Message);
                    }
                    finally
                    {
                        BackupServer.mFormatInProgress = false;
                    }

                    // After formatting, a new signature updates the files and is copied into
                    // bkpDev, so the job check below writes the new value.
                    if (backupSignature.ToString() != "00000000-0000-0000-0000-000000000000")
                    {
                        // Got a new signature - notify server to update with the new signature
                        mBackupLog.LogText("PartitionAndFormatDevice: PARTITION_AND_FORMAT_DEVICE -> New signature=" + backupSignature.ToString().ToLower());
                        UpdateTargetDeviceSignature(bkpDev, backupSignature.ToString());
                        bkpDev.deviceSignature = backupSignature.ToString();
                    }

                    // Syncs the job's item count and signatures in the job XML. It uses the job
                    // guid text, so an empty guid finds no job.
                    CheckBackupJob(jobGuid.ToString(), srcDev.deviceSignature, bkpDev.deviceSignature);
                }

                mBackupLog.LogText("PartitionAndFormatDevice: PARTITION_AND_FORMAT_DEVICE completed");
            }
            catch (Exception ex)
            {
                mBackupLog.LogError("PartitionAndFormatDevice: Exception error \"" + ex.Message + "\" for guid#" + jobGuid.ToString());
            }
            finally
            {
                if (backupDev != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(backupDev);
                }

                if (sourceDev != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(sourceDev);
                }

                mBackupLog.LogText("PartitionAndFormatDevice: Source & Target device memory released");
            }

            // Failure statuses remove the partition list file named by the job's target signature,
            // except for the all-zero job guid.
            if(status != 0 && status != 1202)
            {
                try
                {
                    // Delete partitions file
                    if (jobGuid.ToString() != "00000000-0000-0000-0000-000000000000")
                    {
                        global::Alphaleonis.Win32.Filesystem.File.Delete(Logging.GetPartitionListPath(mBackupConfig[jobGuid].targetSigniture));
                    }
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("PartitionAndFormatDevice: Exception error deleting partition list=" + ex.Message);
                }
            }

            // Clears the current job marker on every path that reaches here, whatever the status.
            BackupServer.mJobGuid = System.Guid.Empty;
            return status;
        }

        /// <summary>
        /// Writes a new signature for a device into the device list XML, then moves its partition
        /// list file, and the user partition list if present, to names based on the new signature.
        /// </summary>
        public void UpdateTargetDeviceSignature(DeviceList.BackupDevice targetDevice, string newTargetSig)
        {
            XmlDocument xDoc = null;
            bool isBootable = false;

            // Update device list file
            try
            {
                xDoc = new XmlDocument();
                xDoc.Load(Logging.GetDeviceListPath());

                // Walks the siblings of the first device element. A sibling without a deviceid
                // child makes the access throw, which ends the walk through the catch.
                XmlNode node = xDoc.DocumentElement["device"];
                while (node != null)
                {
                    if (node["deviceid"].InnerText.Equals(targetDevice.accessString))
                    {
                        // The first match gets the new signature and backup="1". isBootable then
                        // marks that a match was found, so a later element with the same deviceid
                        // is removed and the walk stops.
                        if (isBootable)
                        {
                            // ---------------------------------------------------------
                            // Remove maintenance partition for bootable device
                            // since this is being converted to a standard backup device
                            // ---------------------------------------------------------
                            XmlNode oldNode = node as XmlNode;
                            oldNode.ParentNode.RemoveChild(oldNode);
                            break;
                        }
                        else
                        {
                            node["signature"].InnerText = newTargetSig;
                            node["backup"].InnerText = "1";

                            mBackupLog.LogText("UpdateTargetDeviceSignature: New target device=" + newTargetSig);
                            isBootable = true;
                        }
                    }

                    node = node.NextSibling;
                }
            }
            catch (Exception ex)
            {
                mBackupLog.LogText("UpdateTargetDeviceSignature: Exception error updating device list=" + ex.Message);
            }
            finally
            {
                // The file is saved only when at least one element matched, and also after an
                // exception that happened after the first match.
                if (isBootable && xDoc != null)
                {
                    xDoc.Save(Logging.GetDeviceListPath());
                }
            }


            try
            {
                // The partition list is searched under four names in order: the device's own
                // signature for VHD devices or the new signature otherwise, then "0x00000000",
                // then the zero guid text, then the device's current signature. If none exists,
                // the method returns.
                string signature = targetDevice.IsVhdDevice ? targetDevice.deviceSignature : newTargetSig;
                string partitionListPath = Logging.GetPartitionListPath(signature);
                if (!File.Exists(partitionListPath))
                {
                    signature = "0x00000000";
                    partitionListPath = Logging.GetPartitionListPath(signature);
                    if (!File.Exists(partitionListPath))
                    {
                        signature = "00000000-0000-0000-0000-000000000000";
                        partitionListPath = Logging.GetPartitionListPath(signature);
                        if (!File.Exists(partitionListPath))
                        {
                            signature = targetDevice.deviceSignature;
                            partitionListPath = Logging.GetPartitionListPath(signature);
                            if (!File.Exists(partitionListPath))
                            {
                                return;
                            }
                        }
                    }
                }

                // The signature inside the file is rewritten before the file is renamed to the new
                // signature's path.
                UpdatepartitionListSignature(partitionListPath, newTargetSig, null);
                File.Move(partitionListPath, Logging.GetPartitionListPath(newTargetSig));

                // The user partition list is looked up under whichever signature found the main
                // list. It is updated and renamed only if it exists.
                partitionListPath = Logging.GetUserPartitionListPath(signature);
                if (File.Exists(partitionListPath))
                {
                    UpdatepartitionListSignature(partitionListPath, newTargetSig, null);
                    File.Move(partitionListPath, Logging.GetUserPartitionListPath(newTargetSig));
                }
            }
            catch (Exception ex)
            {
                mBackupLog.LogText("UpdateTargetDeviceSignature: Exception error updating partition lists=" + ex.Message);
            }
        }

        /// <summary>
        /// Sets the text of the root's first signature and/or devicestring child. A null argument
        /// or a missing element leaves that value unchanged.
        /// </summary>
        public void UpdatepartitionListSignature(string path, string newTargetSig, string  newAccessString)
        {
            XmlDocument xDoc = null;

            try
            {
                xDoc = new XmlDocument();
                xDoc.Load(path);

                XmlElement usrEl = xDoc.DocumentElement;

                if (newTargetSig != null)
                {
                    XmlNode node = usrEl["signature"];
                    if (node != null)
                    {
                        node.InnerText = newTargetSig;
                    }
                }

                if (newAccessString != null)
                {
                    XmlNode node = usrEl["devicestring"];
                    if (node != null)
                    {
                        node.InnerText = newAccessString;
                    }
                }

            }
            catch (Exception ex)
            {
                mBackupLog.LogText("UpdatepartitionListSignature: Exception error=" + ex.Message);
            }
            finally
            {
                // The document is saved in the finally whenever it was created, including after an
                // exception was logged.
                if (xDoc != null)
                {
                    xDoc.Save(path);
                }
            }
        }

        /// <summary>
        /// Marshals the source and chosen backup device and calls the native routine that makes a
        /// flash drive bootable. Returns the native status, or 1 when an exception occurs first.
        /// </summary>
        public uint MakeFlashDriveBootable(DeviceList deviceList, string letter, int isUefi, int isVhd, string label)
        {
            IntPtr sourceDev = IntPtr.Zero;
            IntPtr backupDev = IntPtr.Zero;

            UInt32 status = 1;

            try
            {
                
                DeviceList.BackupDevice srcDev = deviceList.mSourceDevice;

                // Convert source device to unamanaged memory
                sourceDev = Marshal.AllocHGlobal(Marshal.SizeOf(srcDev) + 400);
                Marshal.StructureToPtr(srcDev, sourceDev, false);

                // With isVhd == 1 the target is found from the first character of letter.
                // Otherwise the resolved backup device is used. An empty letter string throws,
                // leaving status at 1.
                DeviceList.BackupDevice bkpDev = (isVhd == 1) ? deviceList.BackupDeviceFromDriveLetter(letter[0]) : deviceList.mBackupDevice;

                // Convert destination device to unamanaged memory
                backupDev = Marshal.AllocHGlobal(Marshal.SizeOf(bkpDev) + 400);
                Marshal.StructureToPtr(bkpDev, backupDev, false);

                // isUefi and isVhd are passed to the native routine as given, together with the
                // configured settings word.
                status = NativeMethods.MAKE_FLASH_DRIVE_BOOTABLE(sourceDev, backupDev, isUefi, isVhd, label, mBackupConfig.ConfigSettings);

                mBackupLog.LogText("MakeFlashDriveBootable -> Successful");
            }
            catch (Exception ex)
            {
                mBackupLog.LogError("MakeFlashDriveBootable -> exception error " + ex.Message);
            }
            finally
            {
                if (sourceDev != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(sourceDev);
                }

                if (backupDev != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(backupDev);
                }

                mBackupLog.LogText("MakeFlashDriveBootable -> Target device memory released");
            }

            return status;
        }

        /// <summary>
        /// Updates the job element in the job XML under a named global lock "BackupJobs" with a
        /// 3000 timeout, held until the using block ends.
        /// </summary>
        private void CheckBackupJob(string jobGuid, string srcSig, string trgSig)
        {
            using (var mSVD = new SingleGlobalInstance("BackupJobs", 3000))
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(Logging.GetBackupJobsPath());

                    XmlNode node = xDoc.DocumentElement["job"];
                    // Finds the job by comparing the id text. If none matches, node is null, the
                    // next access throws, and the catch logs it without saving.
                    while (node != null && node["id"].InnerText != jobGuid)
                    {
                        node = node.NextSibling;
                    }

                    int itemCount = 0;
                    // Counts only the sibling elements named item that come after the first item.
                    // Example: children item, item, name, item give 3.
                    XmlNode item = node["item"];
                    while (item != null)
                    {
                        if (item.Name == "item")
                        {
                            itemCount += 1;
                        }
                        item = item.NextSibling;
                    }

                    mBackupLog.LogText("CheckBackupJob: XML Job count   =" + node["itemcount"].InnerText);
                    mBackupLog.LogText("CheckBackupJob: Actual Job count=" + itemCount.ToString());

                    // Item count and both signatures are rewritten only when they differ, but the
                    // file is saved in every case that reaches the end.
                    if (Convert.ToInt32(node["itemcount"].InnerText) != itemCount)
                    {
                        node["itemcount"].InnerText = itemCount.ToString();
                    }

                    if (node["sourcesignature"].InnerText != srcSig)
                    {
                        node["sourcesignature"].InnerText = srcSig;
                    }

                    if (node["targetsignature"].InnerText != trgSig)
                    {
                        node["targetsignature"].InnerText = trgSig;
                    }

                    xDoc.Save(Logging.GetBackupJobsPath());
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("CheckBackupJob: Exception error deleting partition list=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Makes the OneDrive client on the backup's Windows installation reset at the next logon.
        /// It does this by writing a RunOnce value into that installation's user hive. Skipped for
        /// cloning, and when the current user has no OneDrive Run entry.
        /// </summary>
        public void SetOneDriveReset()
        {
            if (mBackupConfig.ConfigCloningSoftware)
            {
                return;
            }

            // Is OneDrive installed?
            object oneDriveValue = null;
            using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                oneDriveValue = rk.GetValue("OneDrive");
            }

            if (oneDriveValue == null)
            {
                return;
            }

            // Example: "...\OneDrive.exe /background" becomes "...\OneDrive.exe /reset".
            string resetValue = (oneDriveValue as string).Replace(" /background", "") + " /reset";
            char windowsDrive = ':';

            StartupBootMenu sbmg = new StartupBootMenu("");
            // windowsDrive starts as ':' and is replaced by the backup's Windows drive letter.
            sbmg.GetBackupWindowsDrive(ref windowsDrive);

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                IntPtr regKey = baseKey.Handle.DangerousGetHandle();

                string userPath = BackupUtilities.Shared.GetSpecialFolderPath.GetProfileFolder() + @"\NTUSER.DAT";
                // The profile path's first two characters, the drive and colon, are replaced.
                // Example: backup Windows on E and profile "C:\Users\U" give
                // "E:\Users\U\NTUSER.DAT".
                userPath = windowsDrive + @":" + userPath.Substring(2);

                // The hive is loaded under HKLM\RescueDrive, so the RunOnce key opened next
                // belongs to the backup's user, not the running user.
                NativeMethods.RegLoadKey(regKey, "RescueDrive", userPath);
                using (Microsoft.Win32.RegistryKey regKeyRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"RescueDrive\Software\Microsoft\Windows\CurrentVersion\RunOnce", true))
                {
                    regKeyRoot.SetValue("OneDrive", resetValue);
                }

                // Unloads the temporary hive after the value is written. The HKLM handle here
                // comes from a constant, not from baseKey.
                NativeMethods.RegUnLoadKey(new IntPtr(NativeMethods.HKEY_LOCAL_MACHINE), "RescueDrive");
            }
        }

        /// <summary>
        /// Writes registry entries on the backup drive through a native call, only on Windows 7 or
        /// later as reported by IsWin7 and only outside cloning. Failures are logged and not
        /// returned.
        /// </summary>
        private void SetBackupDriveFlashBootRegistry(DeviceList deviceList)
        {
            // ---------------------------------------------------------------------------------------
            // New code to set additional flash boot keys for backup drive running in remote location
            // ---------------------------------------------------------------------------------------
            if (     OSVersionInfo.IsWin7
                && !mBackupConfig.ConfigCloningSoftware)   // Remote site is standard only for Windows 7 or above
            {
                // If flash boot add code to start backup on boot for remote site drives
                IntPtr sourceDev = IntPtr.Zero;
                IntPtr backupDev = IntPtr.Zero;

                try
                {
                    // Convert source device to unamanaged memory
                    DeviceList.BackupDevice srcDev = deviceList.mSourceDevice;
                    // Same marshalling as the registry backup step: each record is copied into a
                    // buffer 400 bytes larger than its size, and both buffers are freed in the
                    // finally.
                    sourceDev = Marshal.AllocHGlobal(Marshal.SizeOf(srcDev) + 400);
                    Marshal.StructureToPtr(srcDev, sourceDev, false);

                    // Convert destination device to unamanaged memory
                    DeviceList.BackupDevice backDev = deviceList.mBackupDevice;
                    backupDev = Marshal.AllocHGlobal(Marshal.SizeOf(backDev) + 400);
                    Marshal.StructureToPtr(backDev, backupDev, false);

                    // Set the flash boot code
                    NativeMethods.SET_BACKUPDRIVE_FLASHBOOT_REG(sourceDev, backupDev, mBackupConfig.ConfigSettings);
                    // The native call's result, if any, is not checked. Reaching this log line
                    // only means it returned without throwing.
                    mBackupLog.LogText("SetBackupDriveFlashBootRegistry: SET_BACKUPDRIVE_FLASHBOOT_REG completed");
                }
                catch (Exception ex)
                {
                    mBackupLog.LogError("SetBackupDriveFlashBootRegistry: Exception error=" + ex.Message);
                }
                finally
                {
                    if (backupDev != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(backupDev);
                    }

                    if (sourceDev != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(sourceDev);
                    }

                    mBackupLog.LogText("SetBackupDriveFlashBootRegistry: device memory released");
                }    
            }
        }
    }
}
