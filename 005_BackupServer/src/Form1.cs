/*
 * Runs a hidden Windows Forms window that receives Windows disk device-change messages for the
 * backup server and turns them into delayed device rescans. Once RegisterHidNotification(true) has
 * run, WndProc reacts to arrival, removal and node-change messages by calling OnDeviceChange.
 * OnDeviceChange drops bursts of messages using a Forms timer and schedules a one-shot threading
 * timer. That timer runs DeviceStatus.CheckStatus, which rebuilds the device list, updates
 * BackupServer.mTargetDevConnected and sends a DeviceChange pipe message. State is shared through
 * static fields of Form1 and BackupServer, Win32 holds the interop declarations, and TurboWatcher
 * is a FileSystemWatcher that carries per-item copy settings.
 */
using BackupUtilities;
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.XPath;
using Alphaleonis.Win32.Vss;
using Microsoft.Win32;

using DateTime = System.DateTime;


namespace BackupServer
{
    public class Form1 : System.Windows.Forms.Form
    {
        public static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// Passed as the state object of the status timer; CheckStatus does not read it.
        /// </summary>
        public static AutoResetEvent mLocalEvent = new AutoResetEvent(true);
        /// <summary>
        /// One-shot timer that runs CheckStatus on a thread-pool thread. It is created on the first
        /// device change and re-armed with Change afterwards.
        /// </summary>
        private static System.Threading.Timer mStateTimer = null;
        /// <summary>
        /// Forms timer that ends the lock window opened by OnDeviceChange; its Tick runs Unlock on
        /// the UI thread.
        /// </summary>
        private static System.Windows.Forms.Timer mWaitTimer = null;
        /// <summary>
        /// True after an arrival, false after a removal, null after a node change. OnDeviceChange
        /// uses only the false case, to pick a shorter wait.
        /// </summary>
        private static bool? mDeviceConnected = false;
        /// <summary>
        /// Gates WndProc: device messages are acted on only between RegisterHidNotification(true)
        /// and RegisterHidNotification(false).
        /// </summary>
        private static bool mAllowMessages = false;
        [ThreadStatic] private bool inEvent = false;

        // Private instance of this class for Singleton
        private static Form1 Inst = null;


        /// <summary>
        /// Handle returned by RegisterDeviceNotification, used later to unregister.
        /// </summary>
        private IntPtr mDevNotifyHandle = IntPtr.Zero;

        public BackupServer fw;
        private IContainer components;

        /// <summary>
        /// Order matters here: the device list is cleared first, then Instance is set before
        /// BackupServer is constructed, so Instance is already available while it is built.
        /// </summary>
        public Form1()
        {
            try
            {
                if (mBackupConfig.ConfigCloningSoftware)
                {
                    // Delete DeviceList.xml so it does not attempt to restore to cloned drives
                    File.Delete(Logging.GetDeviceListPath());
                }
            }
            catch (Exception exception)
            {
                // A failed delete is only logged, so construction still continues.
                new Logging(Logging.LogFile.Server).LogError("Exception error deleting DeviceList.xml -> " + exception.Message);
            }

            Inst = this;
            BackupUtil.SetProcessBackupPrivileges();
            InitializeComponent();
            fw = new BackupServer();
        }

        public static Form1 Instance
        {
            get { return Inst; }
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Any other WParam value is ignored. base.WndProc is still called for every message,
            // so normal window handling is kept.
            if ((m.Msg == Win32.WM_DEVICECHANGE) && mAllowMessages)
            {
                if ((int)m.WParam == Win32.DBT_DEVICEARRIVAL)
                {
                    mDeviceConnected = true;
                    BackupServer.mServerLog.LogText("DeviceWatcher - Device Added");
                    OnDeviceChange();
                }
                else
                {
                    if ((int)m.WParam == Win32.DBT_DEVICEREMOVECOMPLETE)
                    {
                        mDeviceConnected = false;
                        BackupServer.mServerLog.LogText("DeviceWatcher - Device Removed");
                        OnDeviceChange();
                    }
                    else
                    {
                        if ((int)m.WParam == Win32.DBT_DEVNODES_CHANGED)
                        {
                            mDeviceConnected = null;
                            BackupServer.mServerLog.LogText("DeviceWatcher - Device Changed");
                            OnDeviceChange();
                        }
                    }
                }
            }

            base.WndProc(ref m);
        }

        private class DeviceStatus
        {
            /// <summary>
            /// Rebuilds the device list, updates the target-device flag and tells the pipe client.
            /// Any exception is logged rather than thrown, because this runs on a timer thread.
            /// </summary>
            public void CheckStatus(Object stateInfo)
            {
                try
                {
                    DeviceList newDeviceList = new DeviceList(true, true, BackupServer.mServerLog);
                    if (Form1.mBackupConfig.ConfigVhdAccess)
                    {
                        VhdAccess vhdAccess = new VhdAccess();  
                        vhdAccess.PollForDisconnectedVhds(string.Empty, false, false);
                    }
                    // Null when no backup device is known; otherwise the device's connected state.
                    BackupServer.mTargetDevConnected = newDeviceList.mBackupDevice == null ? (bool?)null : (newDeviceList.mBackupDevice.IsDeviceConnected ? true : false);

                    PipeServer.MessageStruct messageData = new PipeServer.MessageStruct();
                    messageData.id = PipeServer.MessageFlag.DeviceChange;
                    // The message is "C" plus the added device when one was just added, else "D"
                    // plus the removed one. If neither applies, the message is left unset, but it
                    // is still sent.
                    if (newDeviceList.mDeviceJustAdded != String.Empty)
                        messageData.message = "C" + newDeviceList.mDeviceJustAdded;
                    else
                    {
                        if (newDeviceList.mDeviceJustRemoved != String.Empty)
                        {
                            messageData.message = "D" + newDeviceList.mDeviceJustRemoved;
                        }
                    }

                    BackupServer.mServicePipe.SendMessage(messageData);

                    BackupServer.mServerLog.LogText("CheckStatus: SendMessage=DeviceChange");
                }
                catch (Exception e)
                {
                    BackupServer.mServerLog.LogError("DeviceWatcher - CheckStatus Exception Error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Tick handler that reopens OnDeviceChange to new events and stops the timer, so it fires
        /// only once per lock.
        /// </summary>
        private void Unlock(Object sender, EventArgs e)
        {
            inEvent = false;
            mWaitTimer.Stop();
        }

        /// <summary>
        /// Waits before rescanning so the system has time to poll the disk. For example, after an
        /// arrival the scan runs 7000 ms later and the lock lasts 9000 ms; after a removal the scan
        /// runs after 2000 ms. Changes arriving while the lock is held are dropped.
        /// </summary>
        private void OnDeviceChange()
        {
		    if(BackupServer.mFormatInProgress)
		        return;			
			
            try
            {
                // Timer for Change Event so that we wait for the system to POLL our disk to see if a change has occurred 
                int waitTime = 7000;
                if (mDeviceConnected == false)
                    waitTime = 2000;

                // The interval is set only when the timer is created, so it comes from the
                // waitTime of the first change handled.
                if (mWaitTimer == null)
                {
                    mWaitTimer = new System.Windows.Forms.Timer();
                    mWaitTimer.Interval = waitTime + 2000;
                    mWaitTimer.Tick += new EventHandler(this.Unlock);
                }

                if (!inEvent)
                {
                    inEvent = true;
                    mWaitTimer.Start();
                }
                else
                    return;  //Lock to only allow one event per WaitTime

                // A period of -1 makes the timer fire once. Change re-arms it from now, so a
                // pending scan is pushed back rather than queued twice.
                if (mStateTimer == null)
                {
                    DeviceStatus ds = new DeviceStatus();
                    mStateTimer = new System.Threading.Timer(ds.CheckStatus, mLocalEvent, waitTime, -1);
                }
                else
                {
                    mStateTimer.Change(waitTime, -1);
                }

            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogError("DeviceWatcher - OnDeviceChange Exception Error: " + e.Message);
            }
        }

        /// <summary>
        /// Registers this window for disk device-interface notifications, or unregisters it. The
        /// mAllowMessages check makes repeated calls in the same direction do nothing.
        /// </summary>
        public void RegisterHidNotification(bool register)
        {
            if (register)
            {
                try
                {
                    if (mAllowMessages == false)
                    {
                        mAllowMessages = true;
                        Win32.DEV_BROADCAST_DEVICEINTERFACE DeviceInterface = new Win32.DEV_BROADCAST_DEVICEINTERFACE();
                        // Marshal.SizeOf gives the size of the unmanaged layout, including the
                        // trailing short, which is what dbcc_size must hold.
                        int size = Marshal.SizeOf(DeviceInterface);
                        DeviceInterface.dbcc_size = size;
                        DeviceInterface.dbcc_devicetype = Win32.DBT_DEVTYP_DEVICEINTERFACE;
                        DeviceInterface.dbcc_reserved = 0;
                        DeviceInterface.dbcc_classguid = Win32.GUID_DEVINTERFACE_DISK;
                        DeviceInterface.dbcc_name = 0;
                        IntPtr devicePointer = Marshal.AllocHGlobal(size);
                        Marshal.StructureToPtr(DeviceInterface, devicePointer, true);
                        // Reading Handle makes WinForms create the window handle if it does not
                        // exist yet, so messages have a target.
                        mDevNotifyHandle = Win32.RegisterDeviceNotification(Handle, devicePointer, Win32.DEVICE_NOTIFY_WINDOW_HANDLE);
                    }
                }
                catch (Exception e)
                {
                    BackupServer.mServerLog.LogError("DeviceWatcher - RegisterHidNotification Exception Error: " + e.Message);
                }
            }
            else
            {
                try
                {
                    if (mAllowMessages)
                    {
                        mAllowMessages = false;
                        if (mDevNotifyHandle != IntPtr.Zero)
                        {
                            Win32.UnregisterDeviceNotification(mDevNotifyHandle);
                        }
                    }
                }
                catch (Exception e)
                {
                    BackupServer.mServerLog.LogError("DeviceWatcher - UnregisterHidNotification Exception Error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Hide this window when it displays.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            Hide();
            base.OnShown(e);
        }

        /// <summary>
        /// Creates a Form1 through the given AppDomain from the calling assembly's name. Errors are
        /// written to the console, not thrown.
        /// </summary>
        private static void InstantiateMyTypeSucceed(AppDomain domain)
        {
            try
            {
                string assemblyLocation = Assembly.GetCallingAssembly().FullName;
                domain.CreateInstance(assemblyLocation, "Form1");
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Resolver that answers every request with the assembly containing Form1.
        /// </summary>
        private static Assembly currentDomain_AssemblyResolve(object sender,
            ResolveEventArgs args)
        {
            Console.WriteLine("Resolving...");

            return typeof(Form1).Assembly;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, not from the finalizer path.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Location = new System.Drawing.Point(100000, 100000);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "BackupServer";
            this.ResumeLayout(false);

        }
        #endregion
    }

    #region Class Win32
    // Win32 structures and constants for USB device interface / class notifications.
    class Win32
    {
        /// <summary>
        /// The constants below are WParam values of WM_DEVICECHANGE that WndProc compares against.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219;  //(537)

        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004; //(32772)
        public const int DBT_DEVICEARRIVAL = 0x8000;        //(32768)

        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;  //(0)

        public const int DBT_DEVTYP_PORT = 0x3;             //(3)
        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x5;  //(5)
        public const int DBT_DEVNODES_CHANGED = 0x0007;     //(7)

        /// <summary>
        /// Device-interface class that RegisterHidNotification passes as dbcc_classguid, so
        /// notifications are limited to disks.
        /// </summary>
        public static Guid GUID_DEVINTERFACE_DISK = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");

        /// <summary>
        /// Takes a pointer to a filled DEV_BROADCAST_DEVICEINTERFACE; DEVICE_NOTIFY_WINDOW_HANDLE
        /// sends the messages to the window given as hRecipient.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", SetLastError = true)]
        public static extern IntPtr UnregisterDeviceNotification(IntPtr handle);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        public static extern int GetLastError();


        //  ClassGuid = {53f56307-b6bf-11d0-94f2-00a0c91efb8b}
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// Sequential layout makes the fields marshal in this order; dbcc_size must hold the
            /// full marshalled size.
            /// </summary>
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }
    }
    #endregion

    #region Class TurboWatcher
    /// <summary>
    /// File watcher that also records which set item, source and destination it belongs to, its
    /// copy options and the file-version database to use.
    /// </summary>
    public class TurboWatcher : System.IO.FileSystemWatcher
    {
        public Guid mSetGuid;
        public int mItemNum;
        public string mSourcePath;
        public string mDestPath;
        public bool mCdp;
        public bool mCopyPermissions;
        public SqlItemQueue.SQLiteFileVersions mFileVersionDb;
    }
    #endregion
}
