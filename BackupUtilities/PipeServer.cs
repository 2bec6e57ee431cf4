/*
 * Carries the suite's messages between the service and its client programs over one named pipe per
 * PipeAccess value. The constructor starts a background listener that keeps a fresh server
 * instance waiting for a connection. Each connected client is added to a shared list and gets its
 * own reader thread, which raises MessageFromClient once per received frame and removes the client
 * when its pipe ends. SendMessage marshals a struct to bytes with ToBytes, and Broadcast writes
 * the frame to a snapshot of that list. Dispose sets the stop flag and closes every connected
 * client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace BackupUtilities
{
    /// <summary>
    /// Which pipe a PipeServer or PipeClient opens.
    /// </summary>
    public enum PipeAccess
    {
        Service,
        Progress,
        Restore
    }

    /// <summary>
    /// Server side of the named pipes every program of the suite talks to the service through.
    /// It also holds the wire protocol: every message is a fixed size marshalled struct whose
    /// first byte is its MessageFlag, sent as one frame (length, then bytes) in byte mode.
    /// </summary>
    public class PipeServer : IDisposable
    {
        /// <summary>
        /// Handlers receive the raw frame body, whose first byte is the MessageFlag of the struct
        /// that was sent. They run on the sending client's reader thread, so handlers for different
        /// clients can run at the same time.
        /// </summary>
        public delegate void MessageReceivedFromClient(byte[] message);
        public event MessageReceivedFromClient MessageFromClient;

        /// <summary>
        /// Static, so every PipeServer in a process writes to the same server log.
        /// </summary>
        private static Logging mPipeLog = new Logging(Logging.LogFile.Server);
        private readonly string mPipeName;
        /// <summary>
        /// Holds connected clients only. It is guarded by mClientLock because the listener adds to
        /// it, each reader removes its own pipe, and Broadcast and Dispose read it, all from
        /// different threads.
        /// </summary>
        private readonly List<NamedPipeServerStream> mClients = new List<NamedPipeServerStream>();
        private readonly object mClientLock = new object();
        private Thread mListenThread;
        /// <summary>
        /// Set only by Dispose. The threads check it to stop looping and to keep the errors caused
        /// by closing out of the log.
        /// </summary>
        private bool mDisposed = false;

        public PipeServer(PipeAccess access)
        {
            mPipeName = GetPipeName(access);
            // A background thread, so a listener blocked in WaitForConnection doesn't keep the
            // process alive; the thread is named after the pipe.
            mListenThread = new Thread(ListenForClients) { IsBackground = true, Name = mPipeName };
            mListenThread.Start();
        }

        public static string GetPipeName(PipeAccess access)
        {
            // For example, PipeAccess.Progress gives "BackupServerProgress"; a client has to open
            // the same name.
            return "BackupServer" + access.ToString();
        }

        private void ListenForClients()
        {
            while (!mDisposed)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // A new instance is made for every connection, and MaxAllowedServerInstances
                    // lets many clients be connected to one name at once. Byte mode is why
                    // messages need the length prefix that WriteFrame adds.
                    pipe = new NamedPipeServerStream(mPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
                    // Blocks until a client connects. The loop makes the next instance only after
                    // this returns, so one instance at a time waits for a connection.
                    pipe.WaitForConnection();
                    lock (mClientLock)
                    {
                        // From here the reader thread owns the pipe: it removes and disposes it
                        // when the client goes.
                        mClients.Add(pipe);
                    }
                    NamedPipeServerStream client = pipe;
                    // One reader thread per client, so a client that sends nothing doesn't hold up
                    // the others.
                    new Thread(() => ReadFromClient(client)) { IsBackground = true }.Start();
                }
                catch (Exception ex)
                {
                    if (pipe != null)
                    {
                        // The pipe of a failed attempt is closed here before the loop tries again.
                        pipe.Dispose();
                    }
                    if (!mDisposed)
                    {
                        mPipeLog.LogError("PipeServer.ListenForClients: " + mPipeName + " Exception error=" + ex.Message);
                        // After a logged failure, a one-second pause keeps a repeating error from
                        // spinning the loop and flooding the log. Once disposed, the error is
                        // expected and the loop ends at its next check.
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        private void ReadFromClient(NamedPipeServerStream pipe)
        {
            try
            {
                byte[] message;
                // Loops until ReadFrame returns null (the client closed the pipe) or throws. Each
                // frame is passed on whole, in the order it arrived.
                while ((message = ReadFrame(pipe)) != null)
                {
                    // The pipe opens when it is created, before its owner subscribes: a message
                    // that comes first waits for the handler.
                    while (MessageFromClient == null && !mDisposed)
                    {
                        Thread.Sleep(100);
                    }
                    // If Dispose ran during the wait, the handler can still be null, and then the
                    // message is dropped.
                    MessageFromClient?.Invoke(message);
                }
            }
            catch (Exception ex)
            {
                // Errors caused by Dispose closing the pipe are expected and not logged.
                if (!mDisposed)
                {
                    mPipeLog.LogError("PipeServer.ReadFromClient: " + mPipeName + " Exception error=" + ex.Message);
                }
            }
            finally
            {
                lock (mClientLock)
                {
                    // Runs on every exit, so a client that disconnects, fails or is closed by
                    // Dispose leaves the list. If Dispose already removed and disposed it, the
                    // removal finds nothing and disposing again does nothing.
                    mClients.Remove(pipe);
                }
                pipe.Dispose();
            }
        }

        /// <summary>
        /// Sends the message to every connected client; returns the number of bytes sent, 0 when no client got it.
        /// </summary>
        public int SendMessage(MessageStruct message)
        {
            return Broadcast(ToBytes(message));
        }

        public int SendMessage(ProgressStruct message)
        {
            return Broadcast(ToBytes(message));
        }

        /// <summary>
        /// Returns message.Length when at least one client took the frame, else 0. With three
        /// clients of which two fail, the result is still the full length; with no clients
        /// connected it is 0.
        /// </summary>
        private int Broadcast(byte[] message)
        {
            int sent = 0;
            NamedPipeServerStream[] clients;
            lock (mClientLock)
            {
                // Copied under the lock so the writes below run without holding it. A slow client
                // then doesn't stop new connections being added or readers removing theirs.
                clients = mClients.ToArray();
            }
            foreach (NamedPipeServerStream client in clients)
            {
                try
                {
                    // Locking the pipe keeps the frames of two broadcasts from different threads
                    // from interleaving on one client.
                    lock (client)
                    {
                        WriteFrame(client, message);
                    }
                    sent = message.Length;
                }
                catch (Exception ex)
                {
                    // A failing client is logged and skipped, and the remaining clients still get
                    // the message.
                    mPipeLog.LogError("PipeServer.SendMessage: " + mPipeName + " Exception error=" + ex.Message);
                }
            }
            return sent;
        }

        public void Dispose()
        {
            // Set first, so threads that fail because of the closing below treat it as shutdown
            // and stay quiet.
            mDisposed = true;
            lock (mClientLock)
            {
                foreach (NamedPipeServerStream client in mClients)
                {
                    // A reader whose pipe is closed here also tries to remove it in its finally;
                    // after Clear, that removal finds nothing.
                    client.Dispose();
                }
                mClients.Clear();
            }
        }

        public static byte[] ToBytes(object structure)
        {
            // Marshal.SizeOf gives the unmanaged size of the struct's layout, so each struct type
            // has one fixed message size whatever its strings hold.
            int size = Marshal.SizeOf(structure);
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // The false argument means the freshly allocated block holds no earlier structure
                // whose fields need freeing first.
                Marshal.StructureToPtr(structure, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                // Freed in finally so a marshalling error doesn't leak the unmanaged block.
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }

        internal static void WriteFrame(Stream pipe, byte[] message)
        {
            // The frame is built in one array so the length and body go out in a single Write. For
            // a 10-byte message it is 14 bytes, with bytes 0 to 3 holding 10 in the machine's byte
            // order from BitConverter.
            byte[] frame = new byte[message.Length + 4];
            BitConverter.GetBytes(message.Length).CopyTo(frame, 0);
            message.CopyTo(frame, 4);
            pipe.Write(frame, 0, frame.Length);
            // Flush pushes the frame out now rather than leaving it buffered.
            pipe.Flush();
        }

        /// <summary>
        /// Reads one frame; null when the other side closed the pipe.
        /// </summary>
        internal static byte[] ReadFrame(Stream pipe)
        {
            // Null when the pipe ends before all four length bytes arrive.
            byte[] length = ReadExactly(pipe, 4);
            // The body is read to exactly the announced length, so consecutive frames can't run
            // into each other. A pipe that ends mid-body also gives null, and a length of 0 gives
            // an empty array.
            return length == null ? null : ReadExactly(pipe, BitConverter.ToInt32(length, 0));
        }

        private static byte[] ReadExactly(Stream pipe, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked, so the loop carries on from where it
                // stopped until count bytes are in.
                int n = pipe.Read(buffer, read, count - read);
                // A result of 0 means the other side closed the pipe; the part-filled buffer is
                // discarded.
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MessageStruct
        {
            /// <summary>
            /// This is the first field and one byte wide, so it becomes the first byte of the
            /// marshalled message, where a receiver reads the flag.
            /// </summary>
            public MessageFlag id;
            /// <summary>
            /// ByValTStr stores the text inline as a fixed buffer of 1024 Unicode characters, so
            /// every MessageStruct has the same size; longer text is cut to fit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string message;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ProgressStruct
        {
            public MessageFlag id;
            public int value;
            public int percent;
            /// <summary>
            /// Also a fixed inline buffer, as with MessageStruct.message, so every ProgressStruct
            /// has one size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string filename;
            public ulong bytesBackedup;
            public uint filesBackedup;
        }

        /// <summary>
        /// Flags combine with |; for example, Formatted | BootableDevice is 3.
        /// </summary>
        [Flags]
        public enum DeviceStatus : uint
        {
            Formatted = 0x01,
            BootableDevice = 0x02
        }

        /// <summary>
        /// Explicit values keep each method's number fixed if members are added or reordered.
        /// </summary>
        public enum EncryptionMethod : uint
        {
            None = 0,
            Aes128Diffuser = 1,
            Aes256Diffuser = 2,
            Aes128 = 3,
            Aes256 = 4
        }

        /// <summary>
        /// Also combined with |: Enabled | Locked is 3, and AutoUnlocked adds 4.
        /// </summary>
        [Flags]
        public enum BitLockerFlag
        {
            Enabled = 0x01,
            Locked = 0x02,
            AutoUnlocked = 0x04
        }

        /// <summary>
        /// Every command and reply of the pipe protocol. Where a client and the service name one
        /// message differently, both names carry the same value.
        /// </summary>
        public enum MessageFlag : byte
        {
            /// <summary>
            /// A member without an initializer takes the previous member's value plus one, aliases
            /// included. OptionsMessage is 1, OptionsMessage1 and ToggleAutorun are 2, and
            /// IsStartupBootMenu is 3. Adding or removing a counted member shifts every later
            /// value, so programs built with different copies of this enum would misread each
            /// other's flags. All values must also fit in a byte.
            /// </summary>
            None = 0,
            OptionsMessage,
            OptionsMessage1,
            ToggleAutorun = OptionsMessage1,
            IsStartupBootMenu,
            IsStartupBootMenu1,
            CreateStartupBootMenu,
            CreateStartupBootMenu1,
            RemoveStartupBootMenu,
            RemoveStartupBootMenu1,
            ToggleLegacyBootMenu,
            ToggleLegacyBootMenu1,
            IsBootingBiosBootMenu,
            IsBootingBiosBootMenu1,
            IsBootingBiosBootMenuDone = IsBootingBiosBootMenu1,
            IsBootingSafeMode,
            IsBootingSafeMode1,
            SysWinPeModeDone = IsBootingSafeMode1,
            ToggleSafeMode,
            ToggleSafeMode1,
            ToggleSafeModeDone = ToggleSafeMode1,
            ToggleLogging,
            ToggleLogging1,
            ToggleLoggingDone = ToggleLogging1,
            RollbackDriver,
            RollbackDriver1,
            RollbackDriverDone = RollbackDriver1,
            ProgessUpdate,
            /// <summary>
            /// An alias adds a name without a new value, so ProgessUpdate and ProgressUpdate are
            /// one message on the wire.
            /// </summary>
            ProgressUpdate = ProgessUpdate,
            ProgessUpdateResponse,
            ProgressUpdateResponse = ProgessUpdateResponse,
            /// <summary>
            /// DebugLogMessage is a third name for the value of ProgessUpdateResponse, so a
            /// receiver can't tell these apart by the flag alone.
            /// </summary>
            DebugLogMessage = ProgessUpdateResponse,
            InstallRemovableMediaDriver,
            InstallRemovableMediaDriver1,
            InstallRdDriverDone = InstallRemovableMediaDriver1,
            CreateSchedule,
            NSCH = CreateSchedule,
            MsgRemoveJobSchedule = CreateSchedule,
            CreateSchedule1,
            UpdateBackupJobFromExtList,
            UpdateBackupJobsFromExtList = UpdateBackupJobFromExtList,
            FM9_DeleteBackupJob = UpdateBackupJobFromExtList,
            IsDataVaultCreated,
            IsDataVaultCreated1,
            IsDataVaultCreatedDone = IsDataVaultCreated1,
            DefaultPartitions,
            GetExcludeSize = DefaultPartitions,
            DefaultPartitions1,
            DefaultPartitionsDone = DefaultPartitions1,
            UpdateVhdStatus,
            StopVolumeMonitoring = UpdateVhdStatus,
            MsgGetVhdStatus = UpdateVhdStatus,
            UpdateVhdStatus1,
            UpdateVHDStatus = UpdateVhdStatus1,
            UpdateVhdStatusDone = UpdateVhdStatus1,
            CreateVhd,
            VhdCreateDone,
            CreateVHDDone = VhdCreateDone,
            AttachVhd,
            VhdAttachDone,
            AttachVHDDone = VhdAttachDone,
            DetachVhd,
            VhdDetachDone,
            CheckForOpenHandles,
            Partition = CheckForOpenHandles,
            ChkOpenHandlesMonitor = CheckForOpenHandles,
            ServicePipe_NotifyCheckForOpenHandles = CheckForOpenHandles,
            CheckForOpenHandles1,
            CheckForOpenHandlesDone = CheckForOpenHandles1,
            TargetStatus,
            DriveShadow = TargetStatus,
            MsgRevokeDriveProtRansome = TargetStatus,
            SetTargetOffline = TargetStatus,
            ServicePipe_NotifyGoOffline = TargetStatus,
            SetDiskOffline = TargetStatus,
            DISABLE_DEVICE = TargetStatus,
            cmdTargetStatus = TargetStatus,
            CommandBackupTarget = TargetStatus,
            TargetStatus1,
            CommandBackupTargetDone = TargetStatus1,
            DisableDriveAccess,
            DisableDriveAccess1,
            EncryptBackupVolumes,
            EncryptBackupVolumes1,
            EncryptGetDeviceStatus,
            EncryptGetDeviceStatus1,
            EncryptGetDeviceStatusDone = EncryptGetDeviceStatus1,
            GetBitlockerStatusDone = EncryptGetDeviceStatus1,
            EncryptLockVolumes,
            cmdEncryptLockVolumes = EncryptLockVolumes,
            EncryptLockVolumes1,
            EncryptLockVolumesDone = EncryptLockVolumes1,
            LockVolumeDone = EncryptLockVolumes1,
            EncryptUnlockVolumes,
            EncryptUnlockVolumes1,
            EncryptUnlockVolumesDone = EncryptUnlockVolumes1,
            UnlockVolumeDone = EncryptUnlockVolumes1,
            EncryptToggleAutoUnlock,
            EncryptToggleAutoUnlock1,
            EncryptToggleAutoUnlockDone = EncryptToggleAutoUnlock1,
            SetVolumeAutoUnlockDone = EncryptToggleAutoUnlock1,
            EncryptChangePassword,
            EncryptChangePassword1,
            ChangeVolumePasswordDone = EncryptChangePassword1,
            EncryptNumericPassword,
            EncryptNumericPassword1,
            EncryptEnableTpm,
            EncryptLockOnComplate,
            EncryptLockOnComplete = EncryptLockOnComplate,
            EncryptProgress,
            PartitionAndFormatDevice,
            WaitingForClient,
            PartitionFormatDone,
            WaitingForBackup = PartitionFormatDone,
            ScanningProcessAndCancelStatus,
            FormatDriveAtClient = ScanningProcessAndCancelStatus,
            ClientFormatDone,
            CloseFormatProgress = ClientFormatDone,
            LaunchBackup,
            INCREMENTAL_BACK_UP = LaunchBackup,
            ShowBackupProgress,
            ScanningProcessDone,
            ScanningProcessDoneStatus1 = ScanningProcessDone,
            ScanningProgress = ScanningProcessDone,
            PreparingShadowCopy,
            ProgressForShadowCopy = PreparingShadowCopy,
            PerformingRegistryBackup,
            ProgressForRegistryBackup = PerformingRegistryBackup,
            PurgingVersions,
            ProgressForPurgingVersions = PurgingVersions,
            ResetGui,
            UpdateParentWindow = ResetGui,
            BackupComplete,
            PartitionFormatError = BackupComplete,
            BackupItemUpdate,
            GetIncrementalSystemTotal,
            cmdIncrementalSystemTotals = GetIncrementalSystemTotal,
            QueryIncrementalSystemTotalResponse,
            RequestIncrementalSystemTotalDone = QueryIncrementalSystemTotalResponse,
            RestoreData,
            RestoreData_Cntrl = RestoreData,
            DeleteFile = RestoreData,
            ScanProcessDone,
            RestoreComplete,
            CancelRestore,
            PauseRestore,
            ResumeRestore,
            ToggleIncludeLargeFile,
            ToggleLargeFileIncremental = ToggleIncludeLargeFile,
            DeleteCloudData,
            DeleteCloudDataComplete,
            StartFileWatcher,
            StopFileWatcher,
            StartDeviceWatcher,
            RestartMonitor = StartDeviceWatcher,
            StopDeviceWatcher,
            StopVolumeWatching = StopDeviceWatcher,
            StopAllServices,
            PurgeDataBackupFolders,
            Uninstall,
            UNINSTALL = Uninstall,
            CloseDownService = Uninstall,
            UninstallDone,
            UNINSTALL_COMPLETE = UninstallDone,
            PauseBackup,
            BackupPaused1,
            ResumeBackup,
            BackupResumed1,
            CancelBackup,
            UpdateUsbDriver,
            UPDATE_ISO_VHD = UpdateUsbDriver,
            MakeFlashDriveActive,
            FlashDriveActivated,
            FlashGetDeviceName = FlashDriveActivated,
            PartitionAndFormatVhdHost,
            VhdHostFormattedStatus1,
            FormatVhdHostDone = VhdHostFormattedStatus1,
            ShutDownSystem,
            DeviceChange,
            TASKPROGRESS_CLOUD,
            restorerunning,
            ServiceIsReady,
            VersionMismatch,
            RestoreInProgress,
            BackupInProgressResponseRansomwareActivity,
            BackupInProgressResponseAgedHandle,
            NetDriveMissing,
            // 009 BackupMonitor: a backup has started (the service's ShowBackupProgress) and has ended (BackupComplete)
            BackupInProgress = ShowBackupProgress,
            /// <summary>
            /// Explicit aliases at the end don't move any counted value. BackupComplete's value is
            /// also PartitionFormatError.
            /// </summary>
            BackupInProgressResponse = BackupComplete,
            // 008 BackupSettings: the backup the wizard launched has started (the service's ShowBackupProgress), so it may be paused
            BackupRestoreReadyToStart = ShowBackupProgress
        }
    }
}
