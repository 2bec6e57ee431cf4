/*
 * A WPF page that edits the launch options of the current backup job: Drive Shadow ransomware
 * protection, the boot menu, safe mode, scheduling and the exclusion of temporary data. The
 * constructor reads the edition flags and starts a background scan of temp-folder sizes, whose
 * progress is shown through the dispatcher. Initialize runs each time the page is shown. It
 * reloads devices and jobs, picks the device to display, sets the check boxes from the site
 * license, installation mode or saved job, and sizes the grid rows. It may also ask the service
 * over the pipe for VHD or safe-mode status, locking navigation behind a popup until
 * UpdateSafeModeStatus re-enables it. FlushLaunchOptions writes the boxes back to the job and asks
 * the service to drop the schedule when it is unchecked.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using BackupSettings.Dialogs;
using BackupSettings.Shared;
using BackupSettings.Model;
using BackupUtilities;
using BackupSettings.DataAccess;
using Shared;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlLaunchOptions.xaml
    /// </summary>
    public partial class CtrlLaunchOptions : UserControl
    {
        #region class data

        /// <summary>
        /// Set by the static initializer before this type is first used, so the control must be
        /// created after the application's main window exists; it is null if that window is not a
        /// MainWindow.
        /// </summary>
        static readonly MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Registered as dependency properties so the XAML can bind to these flags; Initialize
        /// makes the control its own DataContext, and every flag defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsExecutiveSoftwareProperty = DependencyProperty.Register(
                                     name: "IsExecutiveSoftware",
                                    propertyType: typeof(bool), ownerType: typeof(CtrlLaunchOptions),
                                   typeMetadata:  new PropertyMetadata(false));

        public bool IsExecutiveSoftware
        {
            get => (bool)GetValue(IsExecutiveSoftwareProperty);
            set => SetValue(IsExecutiveSoftwareProperty, value);
        }

        public static readonly DependencyProperty IsProfessionalSoftwareProperty = DependencyProperty.Register(
                                     name: "IsProfessionalSoftware",
                                   propertyType: typeof(bool), ownerType: typeof(CtrlLaunchOptions),
                                   typeMetadata: new PropertyMetadata(false));

        public bool IsProfessionalSoftware
        {
            get => (bool)GetValue(IsProfessionalSoftwareProperty);
            set => SetValue(IsProfessionalSoftwareProperty, value);
        }

        public static readonly DependencyProperty IsSecureDriveSoftwareProperty = DependencyProperty.Register(
                                     name: "IsSecureDriveSoftware",
                                    propertyType: typeof(bool), ownerType: typeof(CtrlLaunchOptions),
                                   typeMetadata: new PropertyMetadata(false));

        public bool IsSecureDriveSoftware
        {
            get => (bool)GetValue(IsSecureDriveSoftwareProperty);
            set => SetValue(IsSecureDriveSoftwareProperty, value);
        }

        public static readonly DependencyProperty IsTrialSoftwareProperty = DependencyProperty.Register(
                                     name: "IsTrialSoftware",
                                   propertyType: typeof(bool), ownerType: typeof(CtrlLaunchOptions),
                                   typeMetadata: new PropertyMetadata(false));

        public bool IsTrialSoftware
        {
            get => (bool)GetValue(IsTrialSoftwareProperty);
            set => SetValue(IsTrialSoftwareProperty, value);
        }

        /// <summary>
        /// Set from the current job in the constructor and again in Initialize; true hides the
        /// exclude-data panel and changes the row layout.
        /// </summary>
        public static readonly DependencyProperty IsVhdBackupProperty = DependencyProperty.Register(
                                     name: "IsVhdBackup",
                                   propertyType: typeof(bool), ownerType: typeof(CtrlLaunchOptions),
                                   typeMetadata: new PropertyMetadata(false));

        public bool IsVhdBackup
        {
            get => (bool)GetValue(IsVhdBackupProperty);
            set => SetValue(IsVhdBackupProperty, value);
        }

        /// <summary>
        /// True for every non-VHD backup, and for a VHD backup only on a Pro edition of the OS;
        /// when false, the boot-menu controls get an explanatory tooltip.
        /// </summary>
        public static readonly DependencyProperty DoesOsAllowBootingVhdsProperty = DependencyProperty.Register(
                             name: "DoesOsAllowBootingVhds",
                           propertyType: typeof(bool), ownerType: typeof(CtrlLaunchOptions),
                           typeMetadata: new PropertyMetadata(false));

        public bool DoesOsAllowBootingVhds
        {
            get => (bool)GetValue(DoesOsAllowBootingVhdsProperty);
            set => SetValue(DoesOsAllowBootingVhdsProperty, value);
        }

        // safe mode
        //--------------------------------------------------------------
        PopupDialog mSafeModePopup;
        /// <summary>
        /// True from the moment Initialize sends IsBootingSafeMode until UpdateSafeModeStatus
        /// closes the popup; it keeps UpdateVhdHostStatus from unlocking the page and lets
        /// UpdateDeviceConnectStatus resend the query.
        /// </summary>
        bool mSafeModePopupOpen = false;
        /// <summary>
        /// Initialize sends the safe-mode query only while this is false and sets it to true when
        /// it does, so the query goes out at most once per instance.
        /// </summary>
        bool mIsSafeModeChecked = true;
        #endregion // class data


        #region class interface

        /// <summary>
        /// The edition flags are read before the XAML loads. The Windows 7 handling touches named
        /// controls, so it must follow InitializeComponent. Any exception is logged and swallowed,
        /// which can leave the control only partly set up.
        /// </summary>
        public CtrlLaunchOptions( Devices trgDevice )
        {
            try
            {
                IsExecutiveSoftware = BackupConfig.Instance.ConfigExecutiveSoftware;
                IsProfessionalSoftware = BackupConfig.Instance.ConfigProfessionalSoftware;
                IsSecureDriveSoftware = BackupConfig.Instance.ConfigSecureBootSoftware;

                InitializeComponent();

                IsVhdBackup = MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup;

                if (!IsVhdBackup)
                {
                    // The callback is registered before the scan starts so that every progress
                    // report reaches DisplayExcludedDataSize; VHD backups have no exclude-data
                    // panel, so they skip the scan.
                    ScanningForDataExclusion.Inst.mDisplayTempFolderCallback
                        = new ScanningForDataExclusion.DisplayTempFolderTotalDelegate(DisplayExcludedDataSize);

                    // The scan runs on the thread pool, so the callback it fires arrives on a
                    // worker thread rather than the UI thread.
                    Task.Run(() => { ScanningForDataExclusion.Inst.GetTempFolderSizes(); });
                }

                // On Windows 7 the Drive Shadow option is forced off and disabled. Later code
                // reads stackRansom.IsEnabled, so it stays off there.
                if ( OSVersionInfo.IsWin7 )
                {
                    chkRansome.IsChecked = false;
                    stackRansom.IsEnabled = false;
                    stackRansomImg.IsEnabled = false;
                    stackRansom.ToolTip = "Drive Shadow is not supported for Windows 7.";
                    stackRansomImg.ToolTip = "Drive Shadow is not supported for Windows 7.";
                }

                // A site license overrides a limited trial; Initialize uses this flag to disable
                // the schedule and ransomware panels.
                IsTrialSoftware = SoftwareTrial.IsLimitedTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled;
            }
            catch (Exception e) { MainWindow.mAppLog.LogError("CtrlLaunchOptions: Exception=" + e.Message); }
        }

        /// <summary>
        /// The scan calls this from a worker thread, so the UI update is queued on the dispatcher
        /// at background priority. The text reads mTempFolderTotal when the queued action runs, not
        /// when this is called, and done=true turns the total bold to mark it as final.
        /// </summary>
        public void DisplayExcludedDataSize(bool done)
        {
            _ = Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Threading.ThreadStart(() =>
            {
                if (done) tboxExcludeTotal.FontWeight = FontWeights.DemiBold;
                tboxExcludeTotal.Text = ScanningForDataExclusion.Inst.mTempFolderTotal.ToFileSize();
            }));
        }

        /// <summary>
        /// firstAccess decides whether the site-license and installation defaults overwrite the
        /// check boxes and whether Executive editions query the VHD status. Later visits keep what
        /// the user set. Any exception is logged and the rest of the setup is skipped.
        /// </summary>
        public void Initialize(bool firstAccess)
        {
            try
            {
                // default settings based upon execution flow
                stackSchedule.IsEnabled = !IsTrialSoftware;
                // Disabling the ransomware panel for trials also matters below, where the
                // ransomware box is restored only when stackRansom is enabled.
                stackRansom.IsEnabled = !IsTrialSoftware;
                imgSchedule.IsEnabled = !IsTrialSoftware;
                stackRansomImg.IsEnabled = !IsTrialSoftware;
                // Changing the target is offered only while editing a non-VHD job;
                // btnChangeTarget_Click opens the boot-target page.
                btnChangeTarget.Visibility = (CtrlBackupJobList.mEdit && !MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
                                             ? Visibility.Visible : Visibility.Collapsed;

                // properties
                if ( CtrlBackupJobList.mEdit && MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup )
                    MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Previous;
                else
                {
                    // Done replaces Previous only while editing, with the schedule box unchecked,
                    // outside the job-editor backup launch, and with BitLocker either unsupported
                    // or supported but off. For example, editing a job on a BitLocker-enabled
                    // system yields Previous. UpdateVhdHostStatus repeats this rule.
                    if ((chkCreateSchedule.IsChecked == false) && !mMainWin.mJobEditorBackupLaunch &&
                        (MainWindow.mBackupConfig.BitLockerNotSupported ||
                        (MainWindow.mBackupConfig.BitLockerSupported && !MainWindow.mBackupConfig.BitLockerEnabled)) &&
                        CtrlBackupJobList.mEdit)
                        MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Done;
                    else MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Previous;
                }

                // The device list and jobs are reloaded before the signature look-ups below, so
                // those look-ups use fresh data.
                mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, false, false);
                BackupJobRepository.Instance.LoadBackupJobs();
                mMainWin.devices.ConvertJobItemsFromStringsToLetters();

                // Only a VHD job fills onConnectDevice, from the VHD host signature, and leaves
                // mDevice alone. An edited job replaces mDevice with its target. Otherwise an
                // existing mDevice is kept, or it is filled from the selection and then from the
                // target signature. Each look-up is guarded by ContainsKey, so an unknown
                // signature leaves the device null.
                Devices onConnectDevice = null;
                if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.VhdHost))
                {
                    onConnectDevice = mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost];
                }
                else if (CtrlBackupJobList.mEdit && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.TargetSignature))
                {
                    mMainWin.mDevice = mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
                }
                else if (mMainWin.mDevice == null)
                {
                    string sel = mMainWin.devices.GetSelectionDevice();
                    // An empty selection is skipped rather than looked up.
                    if (sel != string.Empty && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(sel))
                        mMainWin.mDevice = mMainWin.devices.mAllDeviceSigLookup[sel];

                    if (mMainWin.mDevice == null)
                        if (mMainWin.devices.mAllDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.TargetSignature))
                            mMainWin.mDevice = mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
                }

                // Exclusion starts checked for non-VHD jobs when an exclusion list file already
                // exists or the site license forces temp folders out; chkExcludeData_Click creates
                // and deletes that file.
                chkExcludeData.IsChecked = !IsVhdBackup && (File.Exists(Logging.GetSmallDriveExclusionsPath()) || SiteLicenseConfig.Instance.ExcludeTempFolders);

                IsVhdBackup = MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup;
                // Example: a VHD job on a non-Pro edition gives false, so the boot-menu tooltips
                // below replace "@" in the resource text with the product name.
                DoesOsAllowBootingVhds = (!IsVhdBackup || OSVersionInfo.IsProVersion);
                if (IsVhdBackup && !DoesOsAllowBootingVhds)
                {
                    stackBootMenu.ToolTip = global::BackupSettings.Resources.AppStrings.Help_TT_LaunchOptions_NoBootMenu.Replace("@", SkinSettingsAccess.ProductName);
                    imgBootMenu.ToolTip = global::BackupSettings.Resources.AppStrings.Help_TT_LaunchOptions_NoBootMenu.Replace("@", SkinSettingsAccess.ProductName);
                }

                // Only an Executive edition on first access asks the service for the VHD status,
                // and Next is left as it is until UpdateVhdHostStatus runs. Every other path
                // enables Next immediately.
                if (firstAccess && IsExecutiveSoftware)
                {
                    // determine the safety of vhd host
                    var mgs = new PipeServer.MessageStruct
                    {
                        id = PipeServer.MessageFlag.MsgGetVhdStatus,
                        message = "/GUID " + MainWindow.mJobs.mCurrentJob.JobId.ToString()
                    };

                    MainWindow.mServicePipe.SendMessage(mgs);
                    MainWindow.mAppLog.LogText("Initialize: SendMessage=UpdateVhdStatus");
                }
                else mMainWin.btnNext.IsEnabled = true;

                // Assigning the same object again would raise no change, so clearing it first
                // makes every binding re-read the dependency properties set above.
                DataContext = null;
                DataContext = this;

                // Three layouts: VHD hides the exclude panel and collapses rows 7 and 8,
                // Professional collapses row 5 and uses a taller row 1, and every other edition
                // uses 54-unit rows.
                if (IsVhdBackup)
                {
                    stackExcludeData.Visibility = Visibility.Hidden;
                    row1.Height = new GridLength(62);
                    row3.Height = new GridLength(64);
                    row4.Height = new GridLength(64);
                    row5.Height = new GridLength(64);
                    row6.Height = new GridLength(64);
                    row7.Height = new GridLength(0);
                    row8.Height = new GridLength(0);
                }
                else if (IsProfessionalSoftware)
                {
                    stackExcludeData.Visibility = Visibility.Visible;
                    row1.Height = new GridLength(80);
                    row3.Height = new GridLength(56);
                    row4.Height = new GridLength(56);
                    row5.Height = new GridLength(0);
                    row6.Height = new GridLength(56);
                    row7.Height = new GridLength(56);
                    row8.Height = new GridLength(30);
                }
                else
                {
                    stackExcludeData.Visibility = Visibility.Visible;
                    row1.Height = new GridLength(62);
                    row3.Height = new GridLength(54);
                    row4.Height = new GridLength(54);
                    row5.Height = new GridLength(54);
                    row6.Height = new GridLength(54);
                    row7.Height = new GridLength(54);
                    row8.Height = new GridLength(30);
                }

                // Computed from mDevice alone, even for VHD jobs, and before the
                // UpdateDeviceConnectStatus calls below, because that method reads it for the
                // safe-mode panel and the status label.
                mIsDeviceProtected = (mMainWin.mDevice != null) && mMainWin.mDevice.IsDeviceProtected;

                if ( onConnectDevice != null )
                {
                    // For a VHD host the capacity also appears in the model label; the mDevice
                    // branch shows the device interface there instead.
                    lblOnConnectCapacity.Text = onConnectDevice.DeviceCapacityStr;
                    lblOnConnectLetters.Text = onConnectDevice.DriveLetterDisplay;
                    lblOnConnectModel.Text = onConnectDevice.DeviceModel + " (" + onConnectDevice.DeviceCapacityStr + ")";
                    UpdateDeviceConnectStatus(onConnectDevice.IsDeviceConnected);
                }
                else if (mMainWin.mDevice != null)
                {
                    lblOnConnectModel.Text = mMainWin.mDevice.DeviceModel + " (" + mMainWin.mDevice.DeviceInterface + ")";
                    lblOnConnectCapacity.Text = mMainWin.mDevice.DeviceCapacityStr;
                    lblOnConnectLetters.Text = mMainWin.mDevice.DriveLetterDisplay;
                    UpdateDeviceConnectStatus(mMainWin.mDevice.IsDeviceConnected);
                }

                // The Secure Drive edition keeps whatever the schedule box holds; otherwise it is
                // checked when the job has at least one trigger.
                if (!IsSecureDriveSoftware)
                    chkCreateSchedule.IsChecked = MainWindow.mJobs.mCurrentJob.Schedule.triggerCount > 0;

                // The check boxes follow the site license first, then installation mode, then the
                // saved job. The first two apply only on first access and when not returning
                // during an install. With a license, ransomware protection is set only if its
                // panel is enabled, so trials and Windows 7 keep it off.
                if (SiteLicenseConfig.Instance.SiteLicenseEnabled)
                {
                    if (!mMainWin.mBackDuringInstall && firstAccess)
                    {
                        chkCreateSchedule.IsChecked = false;
                        chkRansome.IsChecked = (stackRansom.IsEnabled) ? SiteLicenseConfig.Instance.OptionRansome : false;
                        chkBootMenu.IsChecked = SiteLicenseConfig.Instance.OptionBootMenu;
                        chkSafeMode.IsChecked = true;
                    }
                }
                else if (MainWindow.ArgsIsInstallation)
                {
                    if (!mMainWin.mBackDuringInstall && firstAccess)
                    {
                        chkRansome.IsChecked = false;
                        chkSafeMode.IsChecked = false;
                        chkBootMenu.IsChecked = true;
                    }
                }
                else
                {
                    // The saved ransomware flag is restored only for Executive editions with the
                    // panel enabled.
                    chkRansome.IsChecked = IsExecutiveSoftware && stackRansom.IsEnabled ? MainWindow.mJobs.mCurrentJob.IsRansomwareProtection : false;
                    chkBootMenu.IsChecked = MainWindow.mJobs.mCurrentJob.IsCreateBootMenu;
                    chkSafeMode.IsChecked = MainWindow.mJobs.mCurrentJob.IsBootSafeMode;
                }

                // A site license that forbids options during installation saves the just-set boxes
                // at once and skips this page, going to the scheduler or the system-data page as
                // the license says.
                if (SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowOptionsDuringInstall && MainWindow.ArgsIsInstallation)
                {
                    FlushLaunchOptions();
                    MainWindow.mJobs.mCurrentJob.FlushJobChanges();

                    if (SiteLicenseConfig.Instance.OptionSchedule)
                        mMainWin.DisplayUiPage(UiPage.SchedulerPage);
                    else mMainWin.DisplayUiPage(UiPage.SysDataBackupPage);
                }

                // can not de-activate the safe mode if drive is protected
                if ( mIsDeviceProtected )
                {
                    // A protected drive locks safe mode in its current state;
                    // UpdateDeviceConnectStatus also leaves stackSafeMode alone in this case.
                    chkSafeMode.IsEnabled = false;
                    imgSafeMode.IsEnabled = false;
                }
                else if (!mIsSafeModeChecked && IsExecutiveSoftware && CtrlBackupJobList.mEdit)
                {
                    // For a VHD job the host's connection counts, but a connected mDevice is
                    // enough on its own.
                    bool onConnectConnected = onConnectDevice != null && onConnectDevice.IsDeviceConnected == true;
                    bool mMainWinConnected = mMainWin.mDevice != null && mMainWin.mDevice.IsDeviceConnected == true;
                    bool connected = (IsVhdBackup && onConnectConnected) || mMainWinConnected;

                    if (connected)
                    {
                        // show the popup
                        mSafeModePopupOpen = true;

                        // The popup is created later on the dispatcher, so mSafeModePopup stays
                        // null until this action runs. UpdateSafeModeStatus queues its close at
                        // the same priority, which runs after this.
                        _ = Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Threading.ThreadStart(() =>
                        {
                            mSafeModePopup = new PopupDialog(SkinSettingsAccess.ProductName,
                "\r\nDetecting Safe Mode Status on the Backup Drive.\r\nPlease Wait...");
                            mSafeModePopup.Show();
                        }));

                        // Next, Back and the whole page stay disabled until UpdateSafeModeStatus
                        // re-enables them; UpdateVhdHostStatus will not unlock while the popup
                        // flag is set.
                        mMainWin.btnNext.IsEnabled = false;

                        // don't allow gui perusal during process
                        mMainWin.btnBack.IsEnabled = false;
                        gridMain.IsEnabled = false;

                        mIsSafeModeChecked = true;

                        // send service the message
                        var msg = new PipeServer.MessageStruct
                        {
                            id = PipeServer.MessageFlag.IsBootingSafeMode,
                            message = "/MENU " + SkinSettingsAccess.ProductName + " /TARGET " + MainWindow.mJobs.mCurrentJob.TargetSignature
                        };

                        // The message carries "/MENU <product> /TARGET <target signature>";
                        // UpdateDeviceConnectStatus resends the same message on reconnection.
                        MainWindow.mServicePipe.SendMessage(msg);
                        MainWindow.mAppLog.LogText("SendMessage=IsBootingSafeMode");
                    }
                }
            }
            catch (Exception e) { MainWindow.mAppLog.LogError("Initialize: Exception=" + e.Message); }
        }

        /// <summary>
        /// Navigation is re-enabled only when the drive is protected or no safe-mode popup is
        /// pending; otherwise UpdateSafeModeStatus unlocks it later. The Done/Previous choice
        /// follows the same rule as Initialize.
        /// </summary>
        public void UpdateVhdHostStatus(bool status)
        {
            if (mIsDeviceProtected || !mSafeModePopupOpen)
            {
                gridMain.IsEnabled = true;
                mMainWin.btnNext.IsEnabled = true;
                // done with the process, allow gui access
                mMainWin.btnBack.IsEnabled = true;
            }

            if (CtrlBackupJobList.mEdit && MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
            {
                MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Previous;
            }
            else
            {
                if ((chkCreateSchedule.IsChecked == false) && !mMainWin.mJobEditorBackupLaunch &&
                    (MainWindow.mBackupConfig.BitLockerNotSupported ||
                    (MainWindow.mBackupConfig.BitLockerSupported && !MainWindow.mBackupConfig.BitLockerEnabled)) &&
                    CtrlBackupJobList.mEdit)
                    MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Done;
                else MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Previous;
            }
        }

        /// <summary>
        /// A protected drive returns early because Initialize never opens the popup for one. The
        /// queued action blocks the UI thread for one second before closing the popup and unlocking
        /// navigation.
        /// </summary>
        public void UpdateSafeModeStatus(bool isSafeMode)
        {
            if ( mIsDeviceProtected ) return;

            _ = Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Threading.ThreadStart(() =>
            {
                System.Threading.Thread.Sleep(1000);
                mSafeModePopup.Close();
                
                gridMain.IsEnabled = true;
                mSafeModePopupOpen = false;

                mMainWin.btnNext.IsEnabled = true;
                mMainWin.btnBack.IsEnabled = true;

                // The handlers are detached while the box is set so this programmatic change does
                // not send ToggleSafeMode back to the service; afterwards both Checked and
                // Unchecked route to chkToggleSafeMode_Checked.
                chkSafeMode.Checked -= chkToggleSafeMode_Checked;
                chkSafeMode.Unchecked -= chkToggleSafeMode_Checked;
                chkSafeMode.IsChecked = isSafeMode;
                chkSafeMode.Checked += chkToggleSafeMode_Checked;
                chkSafeMode.Unchecked += chkToggleSafeMode_Checked;
            }));
        }

        /// <summary>
        /// Copies the boxes into the current job, with an indeterminate box counted as unchecked;
        /// ransomware protection is stored only for Executive editions. Errors are logged and
        /// swallowed.
        /// </summary>
        public void FlushLaunchOptions()
        {
            try
            {
                MainWindow.mJobs.mCurrentJob.IsRansomwareProtection = 
                    (IsExecutiveSoftware && chkRansome.IsChecked.GetValueOrDefault());
                MainWindow.mJobs.mCurrentJob.IsCreateBootMenu = (chkBootMenu.IsChecked.GetValueOrDefault()) ? true : false;
                MainWindow.mJobs.mCurrentJob.IsBootSafeMode = (chkSafeMode.IsChecked.GetValueOrDefault()) ? true : false;

                // The schedule changes below come after this flush, so this call does not write
                // them.
                MainWindow.mJobs.mCurrentJob.FlushJobChanges();

                // With scheduling off, the full-system flag and mask are cleared. Only a job that
                // still has triggers makes the service remove its schedule, resets the scheduler
                // page if it exists, and removes the schedule locally.
                if ( chkCreateSchedule.IsChecked == false )
                {
                    MainWindow.mJobs.mCurrentJob.IsFullSystemSchedule = false;
                    MainWindow.mJobs.mCurrentJob.Schedule.fullBackupMask = 0;

                    if ( MainWindow.mJobs.mCurrentJob.Schedule.triggerCount > 0 )
                    {
                        var msg = new PipeServer.MessageStruct
                        {
                            id = PipeServer.MessageFlag.MsgRemoveJobSchedule,
                            message = "/GUID " + MainWindow.mJobs.mCurrentJobGuid.ToString() + " /R"
                        };

                        MainWindow.mServicePipe.SendMessage(msg);
                        MainWindow.mAppLog.LogText("SendMessage=CreateSchedule");

                        if (mMainWin.mSchedulerPage != null)
                            mMainWin.mSchedulerPage.ResetJobSchedule();

                        MainWindow.mJobs.mCurrentJob.RemoveSchedule();
                    }
                }
            }
            catch (Exception e) { MainWindow.mAppLog.LogError("FlushLaunchOptions: Exception=" + e.Message); }
        }

        /// <summary>
        /// Set in Initialize from mDevice; when true, safe mode is locked and the status label
        /// reads "Protected".
        /// </summary>
        private bool mIsDeviceProtected;
        /// <summary>
        /// The previous connection state, kept so UpdateDeviceConnectStatus can tell a change from
        /// disconnected to connected.
        /// </summary>
        private bool mDeviceConnected;

        /// <summary>
        /// Status label precedence: Protected first, then Locked for a connected non-VHD target
        /// under a BitLocker lock, otherwise the skin's text color with no text when connected, or
        /// red App_Disconnected text when not.
        /// </summary>
        public void UpdateDeviceConnectStatus(bool connected)
        {
            try
            {
                if ( !mIsDeviceProtected )
                    stackSafeMode.IsEnabled = connected;

                // A connection never sets Done here; it only forces Previous for VHD jobs or when
                // scheduling is checked.
                if (connected)
                {
                    if ( MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup ||
                         chkCreateSchedule.IsChecked == true )
                    {
                        MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Previous;
                    }
                }

                // Both results are discarded; the look-ups have no other effect in this method.
                if (!MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
                    _ = mMainWin.mDevice;
                else _ = mMainWin.devices.mAllDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost];

                TextBlock tb = lblIsConnected;
                if ( mIsDeviceProtected )
                {
                    tb.Foreground = new SolidColorBrush(Colors.Red);
                    tb.Text = "Protected";
                }
                else if (!MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup &&
                    connected &&
                    MainWindow.mBackupConfig.BitLockerLocked)
                {
                    tb.Foreground = new SolidColorBrush(Colors.Red);
                    tb.Text = "Locked";
                }
                else
                {
                    tb.Foreground = (connected) ?
                        (Brush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPrimaryText"])
                        : new SolidColorBrush(Colors.Red);
                    tb.Text = (connected) ? "" : global::BackupSettings.Resources.AppStrings.App_Disconnected;
                }

                // for process if destination drive disconnected during edit.
                if (CtrlBackupJobList.mEdit && !connected)
                    MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Done;

                // for safe mode process - boot safe mode popup eval active - close popup
                if (IsExecutiveSoftware && CtrlBackupJobList.mEdit)
                {
                    // Example: the safe-mode popup is open, the drive was last seen disconnected
                    // and now reports connected, so the query is resent. Repeated connected
                    // reports do not resend it, because mDeviceConnected is already true.
                    if (connected && 
                        mDeviceConnected != connected && 
                        mSafeModePopupOpen)
                    {
                        var msg = new PipeServer.MessageStruct
                        {
                            id = PipeServer.MessageFlag.IsBootingSafeMode,
                            message = "/MENU " + SkinSettingsAccess.ProductName + " /TARGET " + MainWindow.mJobs.mCurrentJob.TargetSignature
                        };

                        MainWindow.mServicePipe.SendMessage(msg);
                        MainWindow.mAppLog.LogText("SendMessage=IsBootingSafeMode");
                    }
                }

                mDeviceConnected = connected;   // capture connection status
            }
            catch (Exception e) { MainWindow.mAppLog.LogError("UpdateDeviceConnectStatus: Exception=" + e.Message); }
        }
        #endregion // class interface


        #region events
        /// <summary>
        /// Only edit mode changes the button. Previous applies while Next is enabled, but Done wins
        /// whenever the status label shows the disconnected text set by UpdateDeviceConnectStatus.
        /// </summary>
        private void chkCreateSchedule_Checked(object sender, RoutedEventArgs e)
        {
            if ( CtrlBackupJobList.mEdit )
            {
                if ( mMainWin.btnNext.IsEnabled )
                    MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Previous;

                if ( lblIsConnected.Text == global::BackupSettings.Resources.AppStrings.App_Disconnected )
                    MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Done;
            }
        }

        /// <summary>
        /// The full-system flag is cleared at once. Triggers are removed only when
        /// FlushLaunchOptions runs. Editing a non-VHD job offers Done unless BitLocker is enabled.
        /// </summary>
        private void chkCreateSchedule_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWindow.mJobs.mCurrentJob.IsFullSystemSchedule = false;

            if (CtrlBackupJobList.mEdit && !IsVhdBackup)
            {
                if ( !MainWindow.mBackupConfig.BitLockerEnabled )
                    MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Done;
                else MainWindowBindingSettings.Instance.IsDoneButton = CtrlMainWindowButtons.ButtonsType.Previous;
            }
        }

        private void chkRansome_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Uses the VHD host from mDeviceSigLookup for VHD jobs, otherwise mDevice. Only a
        /// protected drive makes the service revoke Drive Shadow with "/L 0 /D &lt;signature&gt;".
        /// A null device throws, and the exception is logged.
        /// </summary>
        private void chkRansome_Unchecked(object sender, RoutedEventArgs e)            
        {
            try
            {
                Devices mDevice = (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup) ?
                                   mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost] :
                                   mMainWin.mDevice;

                if ( mDevice.IsDeviceProtected )
                {
                    var msg = new PipeServer.MessageStruct
                    {
                        id = PipeServer.MessageFlag.MsgRevokeDriveProtRansome,
                        message = "/L 0" + " /D " + mDevice.DeviceSignature
                    };

                    MainWindow.mServicePipe.SendMessage(msg);
                    MainWindow.mAppLog.LogText("chkRansome_Unchecked: Remove Drive Shadow: " + mDevice.AlternateId);
                }
            }
            catch (Exception e2) { MainWindow.mAppLog.LogError("chkRansome_Unchecked: Exception=" + e2.Message); }
        }

        /// <summary>
        /// Checking subtracts the download size from the library bucket and writes the exclusion
        /// list. Unchecking adds it back and deletes the file that Initialize checks. Example: a 10
        /// GB bucket with 3 GB of downloads shows 7 GB while checked and 10 GB again after
        /// unchecking.
        /// </summary>
        private void chkExcludeData_Click(object sender, RoutedEventArgs e)
        {
            ScanningForDataExclusion.DictFolderBucket bucket = (ScanningForDataExclusion.DictFolderBucket)ScanningForDataExclusion.Inst?.mFolderBuckets?
                                                    [ScanningForDataExclusion.Inst.LIBRARY_ICON + "\\"];
            ulong downsize = ScanningForDataExclusion.Inst.mDownloadSize;

            if ( chkExcludeData.IsChecked == true )
            {
                // eliminate the downloads from 'data' inclusion
                if (bucket != null)
                    bucket.Size -= downsize;

                // create the exclusion list
                BackupConfig.Instance.CreateExclusionList( dirOnly: false );
            }
            // include the db downloads folder
            else
            {
                if (bucket != null)
                    bucket.Size += downsize;

                // File.Delete does not throw when the file is already gone, so repeated unchecking
                // is harmless.
                File.Delete(Logging.GetSmallDriveExclusionsPath());
            }
        }

        public bool mSurvivalEmptyTrash = true;
        public FlashingCaption mFlashingTextBinding = new FlashingCaption();
        public Timer mTrashCanTimer;

        /// <summary>
        /// Serves both Checked and Unchecked, and only in edit mode. The safe-mode controls are
        /// disabled while the service applies the change; UpdateDeviceConnectStatus re-enables the
        /// panel from the connection state. Example: unchecking sends "/N /MENU &lt;product&gt;
        /// /TARGET &lt;signature&gt;", and checking sends "/Y " instead.
        /// </summary>
        private void chkToggleSafeMode_Checked(object sender, RoutedEventArgs e)
        {
            if (CtrlBackupJobList.mEdit)
            {
                imgSafeMode.IsEnabled = false;
                stackSafeMode.IsEnabled = false;

                // send service the message
                var msg = new PipeServer.MessageStruct
                {
                    id = PipeServer.MessageFlag.ToggleSafeMode,
                    message = (chkSafeMode.IsChecked == false) ? "/N " : "/Y "
                };
                msg.message += "/MENU " + SkinSettingsAccess.ProductName + " /TARGET " + MainWindow.mJobs.mCurrentJob.TargetSignature;

                MainWindow.mServicePipe.SendMessage(msg);
                MainWindow.mAppLog.LogText("SendMessage=ToggleSafeMode");
            }
        }

        /// <summary>
        /// Reached only through the button that Initialize shows for edited non-VHD jobs.
        /// </summary>
        private void btnChangeTarget_Click(object sender, RoutedEventArgs e) => mMainWin.DisplayUiPage(UiPage.BootTargetPage);
        #endregion // events
    }
}
