/*
 * Builds and runs the options panel of a backup program, turning each control's state into a saved
 * setting or a message to a background service. Initialize runs once per instance. It connects a
 * PipeClient to the service, loads current values from BackupConfig, the registry and the logging
 * class into the toggles and combo boxes, and only then attaches change handlers. Toggle handlers
 * either write BackupConfig directly, edit the settings XML, write the registry, or send a
 * PipeServer.MessageStruct. Replies from the service come back through OptsMessageReceived, which
 * posts its UI updates to the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using System.Threading;
using System.Windows.Input;
using Shared;
using BackupOptions.Resources;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using ToggleSwitch = WPFSpark.ToggleSwitch;

namespace BackupOptions
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : UserControl
    {
        /// <summary>
        /// Backs IsWin8OrAbove and defaults to false until Initialize sets it from the OS version.
        /// </summary>
        public static readonly DependencyProperty IsWin8OrAboveProperty =
            DependencyProperty.Register("IsWin8OrAbove", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        public bool IsWin8OrAbove
        {
            get { return (bool)GetValue(IsWin8OrAboveProperty); }
            set { SetValue(IsWin8OrAboveProperty, value); }
        }

        /// <summary>
        /// Shared configuration singleton; its property setters are the only persistence the combo
        /// boxes and the large-file and read-queue toggles use here.
        /// </summary>
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        public static Logging mLog = new Logging(Logging.LogFile.Options);
        public static char mBackupDrive = ' ';
        /// <summary>
        /// Stays null until Initialize. Its being non-null is what marks the panel as already
        /// built.
        /// </summary>
        private PipeClient mOptionsPipe = null;
        private DeviceList mDeviceList = null;

        public void Initialize()
        {
            // An expired trial ends the whole process with exit code 1 before any control is built
            // or any pipe is opened.
            if (BackupUtilities.SoftwareTrial.IsTrialExpired)
            {
                Environment.Exit(1);
            }
            // The panel is built once; a later open only shows it again.
            if (mOptionsPipe != null)
            {
                return;
            }
            // The pipe is created before InitializeComponent, so even a failure later in
            // Initialize leaves it set and stops a second build.
            mOptionsPipe = new PipeClient(PipeAccess.Service, Logging.LogFile.Options);
            
            InitializeComponent();
            // Every OS other than Windows 7 is treated as Windows 8 or above.
            IsWin8OrAbove = !OSVersionInfo.IsWin7;
            gridLongPaths.Visibility = IsWin8OrAbove ? Visibility.Visible : Visibility.Hidden;
            // The row receives a plain bool as its data context rather than this control.
            rowLongPaths.DataContext = IsWin8OrAbove ? true : false;
            gridLicense.DataContext = this;
            SkinSettingsAccess.ReadSettings();

            mDeviceList = new DeviceList(false, mLog);
            // The uninstall row only gets an 80-pixel height on Windows 7 when some device already
            // has the driver installed.
            if (!IsWin8OrAbove && mDeviceList.HasDriverInstalled)
            {
                rowUninstall.Height = new GridLength(80);
            }

            // The -1 argument selects the read path, so this only reports the current
            // LongPathsEnabled value and writes nothing.
            if (IsWin8OrAbove)
                tsLongPaths.IsChecked = GetRegistryLongPathSupport(-1);

            // Handlers are attached only after IsChecked has been set from the stored value. If
            // they were attached earlier, loading the panel would fire them and write the
            // registry, resend pipe messages or rewrite config.
            tsLongPaths.Checked += new RoutedEventHandler(chkLongPathsOn);
            tsLongPaths.Unchecked += new RoutedEventHandler(chkLongPathsOff);
            mOptionsPipe.MessageFromServer += OptsMessageReceived;
            // The uninstall button is usable only if the service pipe reports a connection at
            // build time.
            bdrUninstallFlashBoot.IsEnabled = (mOptionsPipe != null && mOptionsPipe.Connected);
            tsDetailedLogs.IsChecked = Logging.IsDetailedLogging;
            tsDetailedLogs.Checked += new RoutedEventHandler(chkTurnDetailsOn);
            tsDetailedLogs.Unchecked += new RoutedEventHandler(chkTurnDetailsOff);
            tsAutorun.IsChecked = mBackupConfig.ConfigAutorun;
            tsAutorun.Checked += new RoutedEventHandler(chkAutorunOn);
            tsAutorun.Unchecked += new RoutedEventHandler(chkAutorunOff);
            tsLargeFile.IsChecked = mBackupConfig.ConfigLargeFileInc;
            tsLargeFile.Checked += new RoutedEventHandler(toggleLargeFiles);
            tsLargeFile.Unchecked += new RoutedEventHandler(toggleLargeFiles);

            // Adds up the sizes of every known log file, skipping any that do not exist. For
            // example, logs of 1024 and 2048 bytes with all others missing give 3072 before
            // ToFileSize formats it.
            ulong len = 0;
            if (File.Exists(Logging.GetBackupLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetBackupLogPath()).Length);
            }
            if (File.Exists(Logging.GetBackupMonitorLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetBackupMonitorLogPath()).Length);
            }
            if (File.Exists(Logging.GetBackupStatsLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetBackupStatsLogPath()).Length);
            }
            if (File.Exists(Logging.GetEncryptionLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetEncryptionLogPath()).Length);
            }
            if (File.Exists(Logging.GetMainAppLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetMainAppLogPath()).Length);
            }
            if (File.Exists(Logging.GetScheduleLauncherLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetScheduleLauncherLogPath()).Length);
            }
            if (File.Exists(Logging.GetServerLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetServerLogPath()).Length);
            }
            if (File.Exists(Logging.GetSetupLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetSetupLogPath()).Length);
            }
            if (File.Exists(Logging.GetShadowCopyLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetShadowCopyLogPath()).Length);
            }
            if (File.Exists(Logging.GetTaskBarLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetTaskBarLogPath()).Length);
            }
            if (File.Exists(Logging.GetDeviceListLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetDeviceListLogPath()).Length);
            }
            if (File.Exists(Logging.GetFormatterLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetFormatterLogPath()).Length);
            }
            if (File.Exists(Logging.GetBackupRegistryLogPath()))
            {
                len = len + (ulong)(new FileInfo(Logging.GetBackupRegistryLogPath()).Length);
            }
            tbLogTotal.Text = len.ToFileSize();

            // Offers 196 buffer sizes, 5 through 200 inclusive.
            for (int i = 5; i <= 200; i++)
            {
                comboBufferSize.Items.Add(i);
            }
            comboBufferSize.SelectedValue = mBackupConfig.ConfigBackupReadQueueBufSize;
            
            // Offers 18 queue limits, 3 through 20 inclusive.
            for (int i = 3; i <= 20; i++)
            {
                comboQueueSize.Items.Add(i);
            }
            comboQueueSize.SelectedValue = mBackupConfig.ConfigBackupReadQueueLimit;
            // Attached after SelectedValue is set, so the initial selection is not written back to
            // BackupConfig.
            comboQueueSize.SelectionChanged += comboQueueSize_SelectionChanged;
            comboBufferSize.SelectionChanged += comboBufferSize_SelectionChanged;
            tsReadQueue.IsChecked = mBackupConfig.ConfigBackupReadQueueEnabled;
            // Both combo boxes are enabled only while the read queue is enabled, the same rule
            // tsReadQueue_Click applies later.
            comboQueueSize.IsEnabled = comboBufferSize.IsEnabled = mBackupConfig.ConfigBackupReadQueueEnabled;
        }
        #region Comboboxes
        /// <summary>
        /// The item objects are the boxed ints added in Initialize, so the cast to int matches
        /// them.
        /// </summary>
        private void comboBufferSize_SelectionChanged(object sender, RoutedEventArgs e)
        {
            mBackupConfig.ConfigBackupReadQueueBufSize = (int)comboBufferSize.SelectedValue;
        }

        private void comboQueueSize_SelectionChanged(object sender, RoutedEventArgs e)
        {
            mBackupConfig.ConfigBackupReadQueueLimit = (int)comboQueueSize.SelectedValue;
        }
        #endregion

        #region Clicks
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the panel. A later Initialize call returns early and keeps the existing
            // controls and pipe.
            this.Visibility = Visibility.Hidden;
        }

        private void chkTurnDetailsOn(object sender, RoutedEventArgs e)
        {
            ToggleDetailedLogging(true);
        }

        private void chkTurnDetailsOff(object sender, RoutedEventArgs e)
        {
            ToggleDetailedLogging(false);
        }

        private void chkAutorunOn(object sender, RoutedEventArgs e)
        {
            ToggleAutorunSetting(true);
        }

        private void chkAutorunOff(object sender, RoutedEventArgs e)
        {
            ToggleAutorunSetting(false);
        }
       
        /// <summary>
        /// A value of -1 opens the FileSystem key read-only and returns true only when
        /// LongPathsEnabled exists and equals 1. Any other value opens the key for writing and
        /// stores that int. Every write, missing key, missing value or exception returns false.
        /// </summary>
        private bool GetRegistryLongPathSupport(int value)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem", (value == -1) ? false : true))
                {
                    if (key != null)
                    {
                        if (value == -1)
                        {
                            object val = key.GetValue("LongPathsEnabled");
                            if (val != null)
                            {
                                return ((int)val == 1);
                            }
                            mLog.LogError("GetRegistryLongPathSupport: Error settings long path value");
                        }
                        else
                        {
                            key.SetValue("LongPathsEnabled", value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("GetRegistryLongPathSupport: Exception error=" + ex.Message);
            }
            return false;
        }

        private void chkLongPathsOn(object sender, RoutedEventArgs e)
        {
            // Writes 1. Callers ignore the return value, and the popup blocks until it is
            // dismissed.
            GetRegistryLongPathSupport(1);
            PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, "You will need to reboot before this change takes effect.", false);
            popup.ShowDialog();
        }

        private void chkLongPathsOff(object sender, RoutedEventArgs e)
        {
            GetRegistryLongPathSupport(0);
            PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, "You will need to reboot before this change takes effect.", false);
            popup.ShowDialog();
        }
        
        /// <summary>
        /// Does nothing when the settings file is absent. Otherwise it creates the autorun element
        /// if it is missing, sets it to "1" or "0", and sends "/True" or "/False" to the service.
        /// </summary>
        private void ToggleAutorunSetting(bool enable)
        {
            if (File.Exists(Logging.GetSoftwareSettingsPath()))
            {
                XmlDocument xmlReg = null;
                try
                {
                    XmlDocument settings = new XmlDocument();
                    settings.Load(Logging.GetSoftwareSettingsPath());
                    xmlReg = settings;
                    (xmlReg.DocumentElement["autorun"] ?? xmlReg.DocumentElement.AppendChild(xmlReg.CreateElement("autorun"))).InnerText = enable ? "1" : "0";
                    PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                    msg.id = PipeServer.MessageFlag.ToggleAutorun;
                    msg.message = "/" + enable.ToString();
                    mOptionsPipe.SendMessage(msg);
                    mLog.LogText("ToggleAutorunSetting: SendMessage=ToggleAutorun");
                }
                catch (Exception ex)
                {
                    mLog.LogError("ToggleAutorunSetting: Setting=ToggleAutorun Exception error=" + ex.Message);
                }
                finally
                {
                    // Save sits in finally, so the edited file is written even when sending the
                    // pipe message throws. A file that fails to load leaves xmlReg null and is
                    // not written over.
                    if (xmlReg != null)
                    {
                        xmlReg.Save(Logging.GetSoftwareSettingsPath());
                    }
                }
                mLog.LogText("ToggleAutorunSetting: ToggleAutorun toggled " + enable.ToString());
            }
        }

        /// <summary>
        /// Returns the access string of the first listed device with the driver installed, or an
        /// empty string when no device has it.
        /// </summary>
        private string GetFlashBootDevice()
        {
            List<DeviceList.BackupDevice> deviceList = mDeviceList.GetDeviceListDevices();
            foreach (DeviceList.BackupDevice device in deviceList)
            {
                int count = 0;
                if (device.IsDriverInstalled)
                {
                    count++;
                    if (count == 1)
                    {
                        return device.accessString;
                    }
                }
            }
            return String.Empty;
        }

        private void btnUninstallDriver_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor is cleared when the service answers with RollbackDriverDone, or
            // before the error popup when no device has the driver.
            Mouse.OverrideCursor = Cursors.Wait;
            BackupUtilities.PipeServer.MessageStruct msg = new BackupUtilities.PipeServer.MessageStruct();
            msg.id = BackupUtilities.PipeServer.MessageFlag.RollbackDriver;
            PopupDialog popup;
            // The device's access string is the payload that tells the service which device to
            // roll back.
            string flashBootDevice = GetFlashBootDevice();
            if (flashBootDevice != String.Empty)
            {
                msg.message = flashBootDevice;
                mOptionsPipe.SendMessage(msg);
                mLog.LogText("btnUninstallDriver_Click: SendMessage=RollbackDriver");
            }
            else
            {
                Mouse.OverrideCursor = null;
                popup = new PopupDialog(SkinSettingsAccess.ProductName, BackupOptionsStrings.Errors_Generic, false);
                popup.ShowDialog();
            }
        }

        /// <summary>
        /// Bound to both Checked and Unchecked, so it reads the switch's current state instead of
        /// relying on the event. A null IsChecked counts as off.
        /// </summary>
        private void toggleLargeFiles(object sender, RoutedEventArgs e)
        {
            bool largeFilesOn = tsLargeFile.IsChecked.GetValueOrDefault();
            mBackupConfig.ConfigLargeFileInc = largeFilesOn;
            BackupUtilities.PipeServer.MessageStruct msg = new BackupUtilities.PipeServer.MessageStruct();
            msg.id = BackupUtilities.PipeServer.MessageFlag.ToggleLargeFileIncremental;
            // Follows the same "/True" or "/False" format as the autorun message.
            msg.message = "/" + largeFilesOn.ToString();
            mOptionsPipe.SendMessage(msg);
            mLog.LogText("toggleLargeFiles: SendMessage=ToggleLargeFileIncremental");
            mLog.LogText("toggleLargeFiles: ToggleAutorun toggled " + largeFilesOn.ToString());
        }

        private void btnPurge_Click(object sender, RoutedEventArgs e)
        {
            // Every "@" in the purge message is replaced with the product's app name. Logs are
            // purged only when the user picks Yes.
            PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, BackupOptionsStrings.Msg_LoggingPurge.Replace("@", SkinSettingsAccess.ProductAppName), true);
            if (popup.ShowDialog() == true)
            {
                mLog.PurgeLogs(true);
                // Sets the label directly instead of measuring the files again.
                tbLogTotal.Text = "0 Bytes";
            }
        }

        /// <summary>
        /// Only asks the service to change logging. Logging.IsDetailedLogging itself changes later,
        /// when ToggleLoggingDone arrives in OptsMessageReceived. Nothing is sent when the settings
        /// file is absent.
        /// </summary>
        private void ToggleDetailedLogging(bool turnLoggingOn)
        {
            if (File.Exists(Logging.GetSoftwareSettingsPath()))
            {
                try
                {
                    PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                    msg.id = PipeServer.MessageFlag.ToggleLogging;
                    msg.message = turnLoggingOn ? "1" : "0";
                    mOptionsPipe.SendMessage(msg);
                    mLog.LogText("ToggleDetailedLogging: SendMessage=ToggleLogging");
                }
                catch (Exception ex)
                {
                    mLog.LogError("ToggleDetailedLogging: Exception error=" + ex.Message);
                }
                mLog.LogText("ToggleDetailedLogging: Detailed logging toggled " + turnLoggingOn.ToString());
            }
        }

        /// <summary>
        /// Byte 0 carries the message flag, and other flags are ignored. UI work is posted to the
        /// application dispatcher with BeginInvoke, so it runs on the UI thread rather than on the
        /// caller's.
        /// </summary>
        public void OptsMessageReceived(byte[] message)
        {
            try
            {
                if (message[0] == (int)PipeServer.MessageFlag.ToggleLoggingDone)
                {
                    mLog.LogText("OptsMessageReceived=ToggleLoggingDone");
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        // A byte 2 equal to 48, the character '0', turns detailed logging off. Any
                        // other value turns it on.
                        Logging.IsDetailedLogging = (message[2] == 48) ? false : true;
                        tsDetailedLogs.IsChecked = Logging.IsDetailedLogging;
                    }));
                }
                else if (message[0] == (int)PipeServer.MessageFlag.RollbackDriverDone)
                {
                    mLog.LogText("OptsMessageReceived=RollbackDriverDone");
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate
                    {
                        Mouse.OverrideCursor = null;
                        // After a rollback the uninstall button stays disabled for as long as this
                        // panel exists.
                        bdrUninstallFlashBoot.IsEnabled = false;
                        PopupDialog popup = new PopupDialog(SkinSettingsAccess.ProductName, "Driver uninstall process completed", false);
                        popup.ShowDialog();
                    }));
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("OptsMessageReceived: Exception=" + ex.Message);
            }
        }
        #endregion

        private void tsReadQueue_Click(object sender, RoutedEventArgs e)
        {
            // Writes the read-queue setting and enables or disables both size combo boxes
            // together. A null IsChecked counts as off.
            mBackupConfig.ConfigBackupReadQueueEnabled = tsReadQueue.IsChecked.GetValueOrDefault() ? true : false;
            comboQueueSize.IsEnabled = tsReadQueue.IsChecked.GetValueOrDefault() ? true : false;
            comboBufferSize.IsEnabled = tsReadQueue.IsChecked.GetValueOrDefault() ? true : false;
        }
    }
}
