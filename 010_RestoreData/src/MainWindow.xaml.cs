using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

using BackupUtilities;
using RestoreData.DataAccess;
using BackupSettings.TreeBrowser;
using RestoreData.TreeBrowser.Controllers;
using RestoreData.TreeBrowser.Views;

namespace RestoreData
{
    /// <summary>
    /// The restore window: the backup-job tree, the files of the selected node, the node's status
    /// panel (gridControlDock), the restore destination and the restore with its progress
    /// (gridProgressDock). The service (BackupServer) does the work; its replies come back through
    /// mServicePipe and go to the status panel shown at the time.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        public static MainWindow Instance;
        public Logging mAppLog;
        public DeviceRepository devices;
        public BackupJobRepository mJobs;
        public PipeClient mServicePipe;
        // Set by a panel that sent TargetStatus; its reply is the next TargetStatus1
        public bool mWaitingForTargetStatus;

        public DirectorySelectorView mDirectoryView;
        public FileSelectorView mFileView;
        public TargetSelectorView mTargetView;
        public TargetRootView mTargetRootView;

        public MainWindow()
        {
            // The repositories read Instance and mAppLog on first use.
            Instance = this;
            mAppLog = new Logging(Logging.LogFile.Restore);
            mAppLog.LogText("MainWindow: RestoreData started");

            InitializeComponent();
            Title = global::Shared.SkinSettingsAccess.ProductName + " - Restore Data";

            mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.Restore);
            if (mServicePipe.Connected)
                mServicePipe.MessageFromServer += MessageReceived;
            else
                mAppLog.LogError("MainWindow: Service connection failed.");

            devices = new DeviceRepository(mAppLog);
            mJobs = BackupJobRepository.Instance;
            mJobs.LoadBackupJobs(devices);
            devices.ConvertJobItemsFromStringsToLetters();

            // The job tree comes first: its controller creates the mediator list that the other
            // controllers register into.
            mDirectoryView = new DirectorySelectorView();
            gridTreeDock.Children.Add(mDirectoryView);

            mFileView = new FileSelectorView();
            gridFileDock.Children.Add(mFileView);

            mTargetView = new TargetSelectorView();
            gridTargetDock.Children.Add(mTargetView);

            mTargetRootView = new TargetRootView();
            gridTargetRootDock.Children.Add(mTargetRootView);

            SourceInitialized += MainWindow_SourceInitialized;
        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(WndProc);
        }

        /// <summary>
        /// A device arriving or leaving rebuilds the job tree and the destination drive list.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE && (wParam.ToInt32() == DBT_DEVICEARRIVAL || wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE))
            {
                mAppLog.LogText("WndProc: WM_DEVICECHANGE");
                Mediator.NotifyColleagues("externalDeviceConnected", null);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Reloads the devices and rebuilds the trees, e.g. after a VHD was opened or closed.
        /// </summary>
        public void BrowserUpdateDriveList()
        {
            try
            {
                devices.LoadDevices(false, true, false);
                Mediator.NotifyColleagues("externalDeviceConnected", null);
            }
            catch (Exception ex)
            {
                mAppLog.LogError("BrowserUpdateDriveList: Exception error=" + ex.Message);
            }
        }

        private PipeServer.MessageStruct GetServerMessage(byte[] message)
        {
            int size = Marshal.SizeOf(typeof(PipeServer.MessageStruct));
            IntPtr ip = Marshal.AllocHGlobal(size);
            Marshal.Copy(message, 0, ip, size);
            PipeServer.MessageStruct serverMessage = (PipeServer.MessageStruct)Marshal.PtrToStructure(ip, typeof(PipeServer.MessageStruct));
            Marshal.FreeHGlobal(ip);

            return serverMessage;
        }

        /// <summary>
        /// Service replies, on the pipe's thread: each goes to the status panel shown now, on the
        /// UI thread.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            try
            {
                PipeServer.MessageStruct serverMessage = GetServerMessage(message);
                PipeServer.MessageFlag id = serverMessage.id;
                string text = serverMessage.message ?? string.Empty;
                mAppLog.LogText("MessageReceived=" + id.ToString());

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    var control = DirectorySelectorController.mCurrentControl;
                    switch (id)
                    {
                        case PipeServer.MessageFlag.CheckForOpenHandles1:
                            // "YES /P RESTORE /O <files>" when files are open on the drive; the
                            // service echoes the requester's tag, and other programs' replies are left
                            if (!text.Contains("/P RESTORE"))
                                break;
                            bool isOpen = text.StartsWith("YES");
                            string openFiles = text.Substring(text.IndexOf("/O ") + 3);
                            if (control is StatusSystem) ((StatusSystem)control).OpenHandlesCompleted(isOpen, openFiles);
                            else if (control is StatusData) ((StatusData)control).OpenHandlesCompleted(isOpen, openFiles);
                            else if (control is StatusVhdJob) ((StatusVhdJob)control).OpenHandlesCompleted(isOpen, openFiles);
                            break;

                        case PipeServer.MessageFlag.TargetStatus1:
                            // "1" when the drive took the state asked for; the replies to other
                            // programs' requests come while no panel waits
                            if (!mWaitingForTargetStatus)
                                break;
                            mWaitingForTargetStatus = false;
                            bool offlineError = text != "1";
                            if (control is StatusSystem) ((StatusSystem)control).OfflineCompleted(offlineError);
                            else if (control is StatusData) ((StatusData)control).OfflineCompleted(offlineError);
                            else if (control is StatusVhdJob) ((StatusVhdJob)control).OfflineCompleted(offlineError);
                            break;

                        case PipeServer.MessageFlag.CreateStartupBootMenu1:
                        case PipeServer.MessageFlag.RemoveStartupBootMenu1:
                            // "0" on success
                            bool menuError = text != "0";
                            if (control is StatusSystem) ((StatusSystem)control).StartMenuCreated(menuError);
                            else if (control is StatusVhd) ((StatusVhd)control).StartMenuCreated(menuError, id == PipeServer.MessageFlag.RemoveStartupBootMenu1);
                            break;

                        case PipeServer.MessageFlag.VhdAttachDone:
                        case PipeServer.MessageFlag.VhdDetachDone:
                            // CALLBACK_RETURN.CONTINUE (0) on success; isAttached is the state the
                            // VHD is left in.
                            bool vhdError = text != ((uint)CALLBACK_RETURN.CONTINUE).ToString();
                            bool isAttached = (id == PipeServer.MessageFlag.VhdAttachDone) != vhdError;
                            if (control is StatusVhd) ((StatusVhd)control).ActionComplete(isAttached, vhdError);
                            break;

                        case PipeServer.MessageFlag.EncryptChangePassword1:
                            // "1" when the backup drive's password was changed
                            if (control is StatusDrive) ((StatusDrive)control).ChangePasswordCompleted(text == "1");
                            break;

                        case PipeServer.MessageFlag.ScanProcessDone:
                            DirectorySelectorController.mProgressControl?.ScanCompleted(text);
                            break;

                        case PipeServer.MessageFlag.RestoreComplete:
                        case PipeServer.MessageFlag.DeleteCloudDataComplete:
                            if (control is StatusFile)
                            {
                                // the wait cursor of a file version's restore (btnRestore_Click)
                                System.Windows.Input.Mouse.OverrideCursor = null;
                                if (StatusFile.mWaitingForCloud) ((StatusFile)control).OpenTempCloudFile();
                                else ((StatusFile)control).DeleteFile(true);
                            }
                            else if (control is StatusFolder && StatusFolder.mIsCloudFolder)
                            {
                                ((StatusFolder)control).DeleteFolder(true);
                            }
                            DirectorySelectorController.mProgressControl?.RestoreCompleted();
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                mAppLog.LogError("MessageReceived: Exception error=" + ex.Message);
            }
        }
    }
}
