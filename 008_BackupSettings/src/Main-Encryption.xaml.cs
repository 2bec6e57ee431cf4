/*
 * Drives the BitLocker encryption page of the backup setup wizard: it collects a password and a
 * startup-key folder, lets the user lock, unlock and re-key an existing encrypted drive, and saves
 * the choices into the shared BackupConfig. The constructor picks the starting state from edit
 * mode, site-license settings or a scheduled run, then calls Initialize; the scheduled and
 * locked-down site-license paths instead move straight on through NextHandler without user input.
 * Device actions go out as messages over MainWindow.mServicePipe, and the public methods
 * LockVolumes, UnlockVolumes, ChangePassword, AutoUnlockStatus and UpdateDeviceSettings update the
 * page with their status codes. Password edits are checked as they are typed against group-policy
 * limits read at construction and rated for strength.
 */
using System;
using static System.Attribute;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;
using FolderBrowser;
using Microsoft.Win32;
using static Shared.SkinSettingsAccess;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlEncryption.xaml
    /// </summary>
    public partial class CtrlEncryption : UserControl
    {
        /// <summary>
        /// Process-wide configuration object shared with the other wizard pages; NextHandler writes
        /// the page's final choices into it.
        /// </summary>
        BackupConfig mBackupConfig = BackupConfig.Instance;
        private bool mIsNumMsgDisplayed;
        /// <summary>
        /// Becomes true only in UpdateDeviceSettings when BitLocker is supported; while true, the
        /// Next button stays enabled even without a matching password, so an already encrypted
        /// drive can be passed through unchanged.
        /// </summary>
        private bool mBitLockerOnEntry;
        private bool mAutoUnlockOnEntry;
        /// <summary>
        /// Guards DisplayBitLockerInfo so its dialog shows at most once per control; the
        /// constructor sets it ahead of time on the site-license and scheduled paths to suppress
        /// the dialog.
        /// </summary>
        private bool mPopupDisplayed;
        /// <summary>
        /// One-shot flag: set just before the password box is written from code so the
        /// PasswordChanged event raised by that write is swallowed instead of being validated
        /// again.
        /// </summary>
        private bool mIgnoreChange = false;
        /// <summary>
        /// Last password text that passed CheckInvalidCharacter; the password box is rolled back to
        /// it when a rejected character is typed.
        /// </summary>
        private string mLastValidPassword = string.Empty;

        /// <summary>
        /// Static, so it is read once, when the type is first initialized; the "as" cast leaves it
        /// null if the application's main window is not a MainWindow at that moment.
        /// </summary>
        static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
        FlashingCaption mFlashingTextBinding = new FlashingCaption();

        /// <summary>
        /// Policy flag read in ReadGroupPolicyPasswordRequirements; when false,
        /// CheckInvalidCharacter also rejects digits, listed punctuation and lowercase letters.
        /// </summary>
        private bool mGpIsEnhancedPin = true;       // Allow anything, including alpha
        /// <summary>
        /// Minimum password length; group policy can only raise it. Both password handlers compare
        /// against it before they accept a match.
        /// </summary>
        private int mGpPasswordMinimum = 8;
        /// <summary>
        /// Shown in the password caption only; the boxes' MaxLength is set to 20 separately in
        /// Initialize.
        /// </summary>
        private int mGpPasswordMaximum = 20;

        /// <summary>
        /// True for a limited trial without a site license; the constructor disables the BitLocker
        /// toggle when this is set.
        /// </summary>
        public bool IsTrialSoftware
        {
            get => (bool)GetValue(IsTrialSoftwareProperty);
            set => SetValue(IsTrialSoftwareProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsTrialSoftware"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsTrialSoftwareProperty =
            DependencyProperty.Register("IsTrialSoftware", typeof(bool), typeof(CtrlEncryption),
                new PropertyMetadata(defaultValue: false));

        /// <summary>
        /// Strength label text set by CheckPasswordStrength and cleared when the password is
        /// shorter than the minimum; the control is its own DataContext, so the XAML binds to these
        /// properties directly.
        /// </summary>
        public string PasswordStrength
        {
            get => (string)GetValue(PasswordStrengthProperty);
            set => SetValue(PasswordStrengthProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="PasswordStrength"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PasswordStrengthProperty =
            DependencyProperty.Register("PasswordStrength", typeof(string), typeof(CtrlEncryption));

        /// <summary>
        /// Brush for the strength label; CheckPasswordStrength leaves it unchanged when the score
        /// is zero.
        /// </summary>
        public SolidColorBrush PasswordStrengthColor
        {
            get => (SolidColorBrush)GetValue(PasswordStrengthColorProperty);
            set => SetValue(PasswordStrengthColorProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="PasswordStrengthColor"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PasswordStrengthColorProperty =
            DependencyProperty.Register("PasswordStrengthColor", typeof(SolidColorBrush), typeof(CtrlEncryption));

        /// <summary>
        /// True only when both boxes hold the same text of at least mGpPasswordMinimum characters;
        /// edit mode and the preset paths set it true directly.
        /// </summary>
        public bool IsPasswordMatch
        {
            get => (bool)GetValue(IsPasswordMatchProperty);
            set => SetValue(IsPasswordMatchProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsPasswordMatch"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsPasswordMatchProperty =
            DependencyProperty.Register("IsPasswordMatch", typeof(bool), typeof(CtrlEncryption),
                new PropertyMetadata(defaultValue: false));

        /// <summary>
        /// Set by the BitLocker toggle's Checked and Unchecked handlers.
        /// </summary>
        public bool IsBitLockerTurnedOn
        {
            get => (bool)GetValue(IsBitLockerTurnedOnProperty);
            set => SetValue(IsBitLockerTurnedOnProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsBitLockerTurnedOn"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsBitLockerTurnedOnProperty =
            DependencyProperty.Register("IsBitLockerTurnedOn", typeof(bool), typeof(CtrlEncryption),
                new PropertyMetadata(defaultValue: false));

        /// <summary>
        /// Setting this also relabels btnUnlock: only the exact value 0x08 (the locked bit alone)
        /// shows Unlock. For example 0x08 gives Unlock, while 0x04 or 0x0C gives Lock.
        /// </summary>
        public uint BitLockerStatus
        {
            set
            {
                btnUnlock.Content = value == 0x08 ? AppStrings.Button_Unlock : AppStrings.Button_Lock;
                SetValue(BitLockerStatusProperty, value);
            }
            get => (uint)GetValue(BitLockerStatusProperty);
        }
        /// <summary>
        /// Identifies the <see cref="BitLockerStatus"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty BitLockerStatusProperty =
            DependencyProperty.Register("BitLockerStatus", typeof(uint), typeof(CtrlEncryption));

        /// <summary>
        /// Mirrors CtrlBackupJobList.mEdit; in edit mode the page asks the device for its current
        /// status and sends option changes immediately.
        /// </summary>
        public bool IsEditEnabled
        {
            get => (bool)GetValue(IsEditEnabledProperty);
            set => SetValue(IsEditEnabledProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsEditEnabled"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsEditEnabledProperty =
            DependencyProperty.Register("IsEditEnabled", typeof(bool), typeof(CtrlEncryption));

        /// <summary>
        /// Copied from BackupConfig.BitLockerTpmSupport in Initialize.
        /// </summary>
        public bool IsTpmEnabled
        {
            get => (bool)GetValue(IsTpmEnabledProperty);
            set => SetValue(IsTpmEnabledProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsTpmEnabled"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsTpmEnabledProperty =
            DependencyProperty.Register("IsTpmEnabled", typeof(bool), typeof(CtrlEncryption));

        /// <summary>
        /// True for the cloning build or on Windows 7; in that case Initialize hides the password
        /// border and only the key folder is asked for.
        /// </summary>
        public bool IsWin7OrTransferVersion
        {
            get => (bool)GetValue(IsWin7OrTransferVersionProperty);
            set => SetValue(IsWin7OrTransferVersionProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsWin7OrTransferVersion"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsWin7OrTransferVersionProperty =
            DependencyProperty.Register("IsWin7OrTransferVersion", typeof(bool), typeof(CtrlEncryption));
        
        /// <summary>
        /// Copied from BackupConfig.ConfigCloningSoftware in Initialize.
        /// </summary>
        public bool IsTransferVersion
        {
            get => (bool)GetValue(IsTransferVersionProperty);
            set => SetValue(IsTransferVersionProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsTransferVersion"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsTransferVersionProperty =
            DependencyProperty.Register("IsTransferVersion", typeof(bool), typeof(CtrlEncryption));

        /// <summary>
        /// Copied from the current job in Initialize; while true, the auto-unlock and
        /// lock-on-backup options stay disabled.
        /// </summary>
        public bool IsRansomwareProtect
        {
            get => (bool)GetValue(IsRansomwareProtectProperty);
            set => SetValue(IsRansomwareProtectProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsRansomwareProtect"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsRansomwareProtectProperty =
            DependencyProperty.Register("IsRansomwareProtect", typeof(bool), typeof(CtrlEncryption));

        /// <summary>
        /// Set in the constructor; true for any UI culture other than en-US.
        /// </summary>
        public bool SmallFontLanguage
        {
            get => (bool)GetValue(SmallFontLanguageProperty);
            set => SetValue(SmallFontLanguageProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="SmallFontLanguage"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SmallFontLanguageProperty =
            DependencyProperty.Register("SmallFontLanguage", typeof(bool), typeof(CtrlEncryption));

        /// <summary>
        /// Copied from the shared skin setting; Initialize uses it to centre the main toggle and
        /// restyle the Browse button.
        /// </summary>
        public bool IsAosUi
        {
            get => (bool)GetValue(IsAosUiProperty);
            set => SetValue(IsAosUiProperty, value);
        }
        /// <summary>
        /// Identifies the <see cref="IsAosUi"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsAosUiProperty =
            DependencyProperty.Register("IsAosUi", typeof(bool), typeof(CtrlEncryption));

        /// <summary>
        /// The constructor fills in the controls by one of four routes: edit mode restores saved
        /// settings; a site license during install or a scheduled BitLocker run presets values and
        /// may auto-advance; a plain install sets defaults; otherwise the XAML defaults stand. It
        /// then formats captions and calls Initialize, except on the auto-advance paths, which
        /// return first.
        /// </summary>
        public CtrlEncryption()
        {
            SmallFontLanguage = Thread.CurrentThread.CurrentUICulture.Name != "en-US";

            // Runs before Initialize so the policy minimum is already in place when Initialize
            // writes it into the caption and when password lengths are checked.
            ReadGroupPolicyPasswordRequirements();

            InitializeComponent();

            IsTrialSoftware = SoftwareTrial.IsLimitedTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled;
            // The limited trial offers no BitLocker; activation (MainWindow.btnActivate_Click)
            // enables the toggle again.
            toggleBitLocker.IsEnabled = !IsTrialSoftware;

            // The control is its own DataContext so XAML bindings reach the dependency properties
            // above, while the caption binds to the flashing-text helper instead.
            tbTrialOptions.DataContext = this;
            this.DataContext = this;
            EncryptionCaption.DataContext = mFlashingTextBinding;

            IsAosUi = global::Shared.SkinSettingsAccess.IsAosUi;
            tbPasswordMatch.Foreground = new SolidColorBrush(global::Shared.SkinSettingsAccess.IsAosUi ? Colors.Black : Colors.DarkOrange);

            // Created here so the stored password string of the backup device can be read below; a
            // non-empty bitlockerString means a password has been stored.
            DeviceList deviceList = new DeviceList(false, true, MainWindow.mAppLog);
            // Editing an existing job: restore the saved options. Lock-on-completion and
            // store-password are forced off when auto-unlock is on. For example, saved lock=true
            // with auto-unlock=true shows lock unchecked.
            if (CtrlBackupJobList.mEdit)
            {
                toggleBitLocker.IsChecked = true;
                editBrowsePath.Text = mBackupConfig.BitLockerPath;
                toggleLevel.IsChecked = mBackupConfig.BitLockerLevel;
                toggleAutoUnlock.IsChecked = BackupConfig.Instance.BitLockerAutoUnlock;
                toggleLockOnBackup.IsChecked = mBackupConfig.BitLockerLockOnCompletion && toggleAutoUnlock.IsChecked == false;
                toggleStorePassword.IsChecked = deviceList.mBackupDevice.bitlockerString != string.Empty && toggleAutoUnlock.IsChecked == false;
                bdrNumerical.IsEnabled = true;
                stackAutoUnlock.IsEnabled = true;
                stackLockOnBackup.IsEnabled = !toggleAutoUnlock.IsChecked.GetValueOrDefault();
                IsPasswordMatch = true;
            }
            else if (MainWindow.ArgsIsInstallation && SiteLicenseConfig.Instance.SiteLicenseEnabled || mBackupConfig.IsBitLockerOnSchedule)
            {
                toggleAutoUnlock.IsChecked = false;
                toggleLockOnBackup.IsChecked = false;
                mMainWin.btnNext.IsEnabled = true;

                // Unattended scheduled run: the stored password is decrypted with the assembly's
                // company attribute as the password argument and put into both boxes, so the match
                // check passes without typing.
                if (MainWindow.ArgsIsScheduledBackup && mBackupConfig.IsBitLockerOnSchedule)
                {
                    int iterations = 0;
                    var company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                        typeof(AssemblyCompanyAttribute), false)).Company;

                    pbPassword.Password = AESThenHMAC.SimpleDecryptWithPassword(deviceList.mBackupDevice.bitlockerString, company, iterations);
                    pbVerify.Password = pbPassword.Password;

                    mPopupDisplayed = true; // suppress dialog
                    toggleBitLocker.IsChecked = true;
                    editBrowsePath.Text = mBackupConfig.BitLockerPath;
                    toggleLevel.IsChecked = mBackupConfig.BitLockerLevel;
                    toggleAutoUnlock.IsChecked = BackupConfig.Instance.BitLockerAutoUnlock;
                    toggleLockOnBackup.IsChecked = mBackupConfig.BitLockerLockOnCompletion && toggleAutoUnlock.IsChecked == false;
                    toggleStorePassword.IsChecked = deviceList.mBackupDevice.bitlockerString != string.Empty && toggleAutoUnlock.IsChecked == false;
                    bdrNumerical.IsEnabled = true;
                    stackAutoUnlock.IsEnabled = true;
                    stackLockOnBackup.IsEnabled = !toggleAutoUnlock.IsChecked.GetValueOrDefault();
                    IsPasswordMatch = true;

                    // Deferred to ApplicationIdle so the page finishes loading and drawing before
                    // NextHandler saves the settings and moves to the confirm page; the return
                    // skips Initialize on this path.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                        new ThreadStart(delegate
                        {
                            NextHandler();
                            BitLockerStatus = (uint)mBackupConfig.ConfigBitLockerStatus;
                            CtrlFormatter.mIsSiteInfoEncryptionSet = true;
                        }));
                    return;
                }

                // BitLocker is forced on when the site license supplies a key path or an encrypted
                // password; the toggle is then locked so the user cannot turn it off.
                bool useBitLocker = SiteLicenseConfig.Instance.EncryptionKeyPath.Length > 0 || SiteLicenseConfig.Instance.EncryptedPassword.Length > 0;

                mPopupDisplayed = true; // suppress dialog
                toggleBitLocker.IsChecked = useBitLocker;
                if (useBitLocker)
                {
                    toggleBitLocker.IsEnabled = false;
                    bdrNumerical.IsEnabled = true;
                    stackAutoUnlock.IsEnabled = true;
                    stackLockOnBackup.IsEnabled = true;
                    IsPasswordMatch = true;
                }
                toggleLevel.IsChecked = SiteLicenseConfig.Instance.BitLockerAes256;
                toggleAutoUnlock.IsChecked = SiteLicenseConfig.Instance.BitLockerUnlockOnConnect;
                toggleLockOnBackup.IsChecked = SiteLicenseConfig.Instance.BitLockerLockOnCompletion && toggleAutoUnlock.IsChecked == false;
                toggleStorePassword.IsChecked = SiteLicenseConfig.Instance.BitLockerSchedule && toggleAutoUnlock.IsChecked == false;

                // When the site license does not let the user work on this page during install,
                // the preset values are saved and the wizard advances on its own, as on the
                // scheduled path.
                if (!SiteLicenseConfig.Instance.AllowBitLockerDuringInstall)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                        new ThreadStart(delegate
                        {
                            NextHandler();
                            BitLockerStatus = (uint)mBackupConfig.ConfigBitLockerStatus;
                            CtrlFormatter.mIsSiteInfoEncryptionSet = true;
                        }));
                    return;
                }
            }
            else if (MainWindow.ArgsIsInstallation)
            {
                toggleAutoUnlock.IsChecked = false;
                toggleLockOnBackup.IsChecked = true;
                toggleStorePassword.IsChecked = true;
            }

            mMainWin.FormatText(ref EncryptionCaption, MainWindow.UiType.SmallCaption);
            mMainWin.FormatText(ref PasswordCap, MainWindow.UiType.HeaderDark);
            NumericalCap.Text = AppStrings.Encrypt_DescStartupKey;
            // The optional marker is added only outside edit mode and not for the cloning build on
            // Windows 7.
            if (!CtrlBackupJobList.mEdit && !(mBackupConfig.ConfigCloningSoftware && OSVersionInfo.IsWin7))
                NumericalCap.Text += " (" + AppStrings.App_Optional + ")";

            Initialize();
        }

        /// <summary>
        /// Brings the page to its working state each time it is shown: copies config flags into the
        /// dependency properties, decides which sub-options are enabled, fills the captions with
        /// the policy limits, and sets the Next button for edit, Windows 7 / transfer, or normal
        /// mode. In edit mode it disables the page and asks the service for the device status;
        /// UpdateDeviceSettings enables the page again.
        /// </summary>
        public void Initialize()
        {
            BitLockerStatus = (uint)mBackupConfig.ConfigBitLockerStatus;
            IsTransferVersion = mBackupConfig.ConfigCloningSoftware;
            IsWin7OrTransferVersion = mBackupConfig.ConfigCloningSoftware || OSVersionInfo.IsWin7;
            IsTpmEnabled = mBackupConfig.BitLockerTpmSupport;
            IsEditEnabled = CtrlBackupJobList.mEdit;
            mMainWin.btnBack.IsEnabled = true;
            IsRansomwareProtect = MainWindow.mJobs.mCurrentJob.IsRansomwareProtection;

            // The ?: applies to the whole || expression: if the site license or the launch-options
            // page asks for a schedule, store-password is checked exactly when auto-unlock is off;
            // otherwise it is unchecked.
            toggleStorePassword.IsChecked = SiteLicenseConfig.Instance.BitLockerSchedule || mMainWin.mLaunchOptionsPage?.chkCreateSchedule.IsChecked == true
                ? toggleAutoUnlock.IsChecked == false
                : false;

            // A disabled main toggle (trial or site-license lock) also disables every sub-option,
            // so none of them can be changed on their own.
            if (!toggleBitLocker.IsEnabled)
            {
                stackAutoUnlock.IsEnabled = false;
                stackLockOnBackup.IsEnabled = false;
                stackStorePassword.IsEnabled = false;
            }
            else
            {
                // Note: you can lock volume on backup even if feature supported and auto-unlock is on.
                stackAutoUnlock.IsEnabled = !IsRansomwareProtect;
                toggleAutoUnlock.IsChecked = false;             // user must explicitly enable after Apply
                stackLockOnBackup.IsEnabled = !IsRansomwareProtect;
                stackStorePassword.IsEnabled = true;
            }

            // Note: OK to unset the next state here since we're about to refresh settings
            // after returning to Encrypt page. But don't unset "If installing" state.
            if (!mBackupConfig.IsBitLockerOnSchedule && !CtrlBackupJobList.mEdit && !MainWindow.ArgsIsInstallation)
            {
                toggleLockOnBackup.IsChecked = mBackupConfig.BitLockerLockOnCompletion;
                toggleAutoUnlock.IsChecked = mBackupConfig.BitLockerAutoUnlock;
            }

            pbPassword.MaxLength = 20;
            pbVerify.MaxLength = 20;
            // The caption contains "@" and "#" placeholders for the limits; for example, with
            // policy minimum 10 and maximum 20, "@" becomes "10" and "#" becomes "20".
            PasswordCap.Text = AppStrings.Encrypt_DescPassword.Replace("@", mGpPasswordMinimum.ToString());
            PasswordCap.Text = PasswordCap.Text.Replace("#", mGpPasswordMaximum.ToString());
            NumericalCap.Text = AppStrings.Encrypt_DescStartupKey +
                (IsWin7OrTransferVersion ? " (" + AppStrings.App_Required + ")" : " (" + AppStrings.App_Optional + ")");

            EncryptionCaption.Text = IsEditEnabled ? AppStrings.Encrypt_LabelMainEdit : AppStrings.Encrypt_LabelMain;
            if (!BackupConfig.IsLangEnglish)
            {
                PasswordCap.FontSize = 14;
                NumericalCap.FontSize = 14;
            }

            if (IsAosUi)
            {
                stackMainToggle.HorizontalAlignment = HorizontalAlignment.Center;
                btnBrowse.Style = FindResource("AOSButtonStyle") as Style;
            }

            // Edit mode: the wait cursor, the enabled Next button and the disabled page stay until
            // UpdateDeviceSettings runs.
            if (IsEditEnabled)
            {
                this.Cursor = Cursors.Wait;
                mMainWin.btnNext.IsEnabled = true;
                this.IsEnabled = false;
                // Allow a moment for the button to draw
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate
                {
                    // The status request is queued at Background priority so the button state
                    // above can be drawn before the pipe call.
                    PipeServer.MessageStruct messageStruct = default(PipeServer.MessageStruct);
                    messageStruct.id = PipeServer.MessageFlag.EncryptGetDeviceStatus;
                    MainWindow.mServicePipe.SendMessage(messageStruct);
                    MainWindow.mAppLog.LogText("CtrlEncryption: SendMessage=EncryptGetDeviceStatus");
                }));
            }
            else if (IsWin7OrTransferVersion)
            {
                // Win7 can have a passphrase only
                Grid.SetColumn(stackLevel, 0);      // move the controls to the first column
                Grid.SetColumnSpan(stackLevel, 5);
                bdrPassword.Visibility = Visibility.Collapsed;
                // && binds before ?:, so Next is disabled only when BitLocker is on and the key
                // path is empty; with BitLocker off, Next stays enabled so the user can skip
                // encryption.
                mMainWin.btnNext.IsEnabled = toggleBitLocker.IsChecked.GetValueOrDefault() &&    // Allow Not Encrypting
                    (editBrowsePath.Text == string.Empty) ? false : true;
            }
            else if (OSVersionInfo.IsWin7)
            {
                // Same rule with the password match added: BitLocker on with no path or no
                // matching password disables Next.
                mMainWin.btnNext.IsEnabled = toggleBitLocker.IsChecked.GetValueOrDefault() &&    // Allow Not Encrypting
                    (editBrowsePath.Text == string.Empty || !IsPasswordMatch) ? false : true;
            }
            else
            {
                // Prevent enabling "Done" button if we have encrypting params,
                // since the password is forgotten and it's a one-time edit.
                MainWindowBindingSettings.Instance.IsDoneButton =
                    mMainWin.mBackupJobListPage != null && mMainWin.mBackupJobListPage.mLaunchBackup ? 0 :
                    IsEditEnabled ? 3 : 0;

                // Next is disabled only when BitLocker is on and the passwords don't match; with
                // BitLocker off it stays enabled.
                mMainWin.btnNext.IsEnabled = toggleBitLocker.IsChecked.GetValueOrDefault() &&
                    !IsPasswordMatch ? false : true;        // Allow password to be blank
            }

            // Back is disabled only when the site license allows none of the other install pages.
            if (!SiteLicenseConfig.Instance.AllowVhdsDuringInstall &&
                !SiteLicenseConfig.Instance.AllowTargetDuringInstall &&
                !SiteLicenseConfig.Instance.AllowOptionsDuringInstall &&
                !SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall)
                mMainWin.btnBack.IsEnabled = false;
        }

        /// <summary>
        /// Applies the device status reported for edit mode. It runs synchronously on the UI thread
        /// at Send priority, so the caller waits until the controls are updated. It records whether
        /// the drive was already encrypted, maps the status into config flags, and enables the page
        /// again.
        /// </summary>
        public void UpdateDeviceSettings(BackupConfig.BitLockerStatus status, bool autoUnlock)
        {
            // Note: SetAutoUnlock must be called after EncryptGetDeviceAutoUnlockStatus to update the state
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(delegate
            {
                // Cleared first so the wait cursor goes away whatever the status turns out to be.
                this.Cursor = null;  // don't rely on GetDeviceStatus to complete if failure
                if (mBackupConfig.BitLockerSupported)
                {
                    mBitLockerOnEntry = true;
                    toggleBitLocker.IsChecked = true;
                }
                // Goes through the property setter, which also relabels the lock/unlock button.
                BitLockerStatus = (uint)status;
                switch (status)
                {
                    case BackupConfig.BitLockerStatus.Unlocked:
                        mBackupConfig.BitLockerEnabled = true;
                        break;
                    case BackupConfig.BitLockerStatus.Locked:
                        mBackupConfig.BitLockerLocked = true;
                        break;
                    case BackupConfig.BitLockerStatus.NotFound:
                        break;
                }
                mBackupConfig.BitLockerAutoUnlock = autoUnlock;
                mAutoUnlockOnEntry = autoUnlock;
                toggleAutoUnlock.IsChecked = mBackupConfig.BitLockerAutoUnlock;
                // Auto-unlock and lock-on-backup can only be changed when ransomware protection is
                // off and the volume is not locked.
                bool enabled = !IsRansomwareProtect && !mBackupConfig.BitLockerLocked;
                stackAutoUnlock.IsEnabled = enabled;
                stackLockOnBackup.IsEnabled = enabled;
                this.IsEnabled = true;
                // Focus is moved to the password box after the page is enabled again.
                FocusManager.SetFocusedElement(this, pbPassword);  // otherwise they can't change password!
            }));
        }

        /// <summary>
        /// Shows the result of a lock request; status 1 means success. The UI work is queued on the
        /// dispatcher, so this can be called from any thread.
        /// </summary>
        public void LockVolumes(uint status)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    this.Cursor = null;  // don't rely on GetDeviceStatus to complete if failure
                    if (status == 1)
                    {
                        // Example: 0x04 (unlocked) & 0xfffffffb gives 0, then | 0x08 gives 0x08,
                        // which the setter shows as the Unlock button.
                        BitLockerStatus &= 0xfffffffb;        // reset bit2=unlocked
                        BitLockerStatus |= 0x08;              // set bit3=lock
                        mBackupConfig.BitLockerLocked = true;
                        stackAutoUnlock.IsEnabled = false;
                        stackLockOnBackup.IsEnabled = false;
                    }
                    // On failure the status bits and options are left unchanged; only the result
                    // dialog is shown.
                    string statusText = status == 1 ? "Operation completed successfully." : "Operation failed.";
                    var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker, statusText);
                    dlg.ShowDialog();
                    Keyboard.Focus(pbPassword);     // returns focus when dialog closes
                    FocusManager.SetFocusedElement(this, pbPassword);  // otherwise they can't change password!
                    // The password is cleared after every lock, unlock or change so it isn't left
                    // in the box.
                    pbPassword.Password = "";
                    pbVerify.Password = "";
                    // Re-enables the page and the navigation buttons that btnUnlock_Click and
                    // btnChangePassword_Click disabled before sending their messages.
                    gridEncryption.IsEnabled = true;
                    mMainWin.btnNext.IsEnabled = true;
                    mMainWin.btnBack.IsEnabled = true;   // Allow back navigation whenever entering the encrypt page
                }));
        }

        /// <summary>
        /// Counterpart of LockVolumes for an unlock request; status 1 means success.
        /// </summary>
        public void UnlockVolumes(uint status)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    this.Cursor = null;  // don't rely on GetDeviceStatus to complete if failure
                    if (status == 1)
                    {
                        // Example: 0x08 (locked) & 0xfffffff7 gives 0, then | 0x04 gives 0x04, so
                        // the button shows Lock again.
                        BitLockerStatus &= 0xfffffff7;     // reset bit3=locked
                        BitLockerStatus |= 0x04;           // set bit2=unlocked
                        mBackupConfig.BitLockerEnabled = true;
                        stackAutoUnlock.IsEnabled = true;
                        // Lock-on-backup is offered again only while auto-unlock is off, matching
                        // btnAutoUnlock_Click.
                        stackLockOnBackup.IsEnabled = !toggleAutoUnlock.IsChecked.GetValueOrDefault();
                    }
                    string statusText = status == 1 ? "Operation completed successfully." : "Operation failed.";
                    var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker, statusText);
                    dlg.ShowDialog();
                    Keyboard.Focus(pbPassword);     // returns focus when dialog closes
                    FocusManager.SetFocusedElement(this, pbPassword);  // otherwise they can't change password!
                    pbPassword.Password = "";
                    pbVerify.Password = "";
                    gridEncryption.IsEnabled = true;
                    mMainWin.btnNext.IsEnabled = true;
                    mMainWin.btnBack.IsEnabled = true;   // Allow back navigation whenever entering the encrypt page
                }));
        }

        /// <summary>
        /// Shows the result of a password change and, on success, re-encrypts the new password into
        /// the device's stored schedule string. This must happen before the boxes are cleared
        /// below, because the new password is read from pbPassword.
        /// </summary>
        public void ChangePassword(uint status)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    this.Cursor = null;  // don't rely on GetDeviceStatus to complete if failure
                    if (status == 1)
                    {
                        var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker,
                            AppStrings.Encrypt_msgPasswordChanged);
                        dlg.ShowDialog();
                        var deviceList = new DeviceList(false, true, MainWindow.mAppLog);
                        var company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                            typeof(AssemblyCompanyAttribute), false)).Company;
                        // The stored copy is rewritten when store-password is checked or a copy
                        // already exists, so a scheduled run never keeps the old password.
                        if (toggleStorePassword.IsChecked.GetValueOrDefault() || deviceList.mBackupDevice.bitlockerString != string.Empty)
                            deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "schedulestring",
                                AESThenHMAC.SimpleEncryptWithPassword(pbPassword.Password, company, null));
                    }
                    else
                    {
                        var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker,
                            AppStrings.Encrypt_msgCommandFail);
                        dlg.ShowDialog();
                    }
                    Keyboard.Focus(pbPassword);     // returns focus when dialog closes
                    FocusManager.SetFocusedElement(this, pbPassword);  // otherwise they can't change password!
                    pbPassword.Password = "";
                    pbVerify.Password = "";
                    gridEncryption.IsEnabled = true;
                    mMainWin.btnNext.IsEnabled = true;
                    mMainWin.btnBack.IsEnabled = true;   // Allow back navigation whenever entering the encrypt page
                }));
        }

        /// <summary>
        /// Shows the result of the auto-unlock toggle sent in edit mode; only on success is the new
        /// choice written to BackupConfig.
        /// </summary>
        public void AutoUnlockStatus(uint status)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new ThreadStart(delegate
                {
                    this.Cursor = null;  // don't rely on GetDeviceStatus to complete if failure
                    if (status == 1)
                    {
                        var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker, AppStrings.App_Success);
                        dlg.ShowDialog();
                        // On a volume that isn't locked, the lock/unlock button is available only
                        // while auto-unlock is off.
                        if (BackupConfig.Instance.ConfigBitLockerStatus != BackupConfig.BitLockerStatus.Locked)
                            btnUnlock.IsEnabled = toggleAutoUnlock.IsChecked == false;
                        BackupConfig.Instance.BitLockerAutoUnlock = toggleAutoUnlock.IsChecked.GetValueOrDefault();
                    }
                    else
                    {
                        var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker,
                            AppStrings.Encrypt_msgCommandFail);
                        dlg.ShowDialog();
                    }
                }));
        }

        /// <summary>
        /// Saves the page into BackupConfig and moves to the confirm page; the scheduled and
        /// site-license paths in the constructor also call it. With BitLocker on, it stores the
        /// encrypted password for scheduled runs or clears the stored copy; with it off, it clears
        /// the path and the schedule flag.
        /// </summary>
        public void NextHandler()
        {
            // After a one-time edit the password is cleared and the job list is shown; nothing on
            // this page is saved again.
            if (MainWindowBindingSettings.Instance.IsDoneButton == 3)       // finished editing so close main window
            {
                pbPassword.Password = "";
                pbVerify.Password = "";
                mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
                return;
            }

            var deviceList = new DeviceList(false, true, MainWindow.mAppLog);
            mBackupConfig.BitLockerEnabled = toggleBitLocker.IsChecked.GetValueOrDefault();
            if (toggleBitLocker.IsChecked.GetValueOrDefault())
            {
                if (toggleStorePassword.IsChecked.GetValueOrDefault())
                {
                    mBackupConfig.IsBitLockerOnSchedule = true;
                    var company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                        typeof(AssemblyCompanyAttribute), false)).Company;
                    // The password is encrypted with the assembly company attribute as the
                    // password argument; the constructor's scheduled path decrypts it with the
                    // same value, so the two must stay in step.
                    deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "schedulestring",
                        AESThenHMAC.SimpleEncryptWithPassword(pbPassword.Password, company, null));
                }
                else
                {
                    // The cloning build keeps whatever stored string the device already has.
                    if (!mBackupConfig.ConfigCloningSoftware)
                        deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "schedulestring", string.Empty);
                }
                mBackupConfig.BitLockerPath = editBrowsePath.Text;
                mBackupConfig.BitLockerLevel = toggleLevel.IsChecked.GetValueOrDefault();
                mBackupConfig.BitLockerLockOnCompletion = toggleLockOnBackup.IsChecked.GetValueOrDefault();
                mBackupConfig.BitLockerAutoUnlock = toggleAutoUnlock.IsChecked.GetValueOrDefault();
            }
            else
            {
                mBackupConfig.IsBitLockerOnSchedule = false;
                mBackupConfig.BitLockerPath = string.Empty;
                // With BitLocker off, the stored string is cleared only when the system/data
                // backup page exists and reports no data vault.
                if (!mBackupConfig.ConfigCloningSoftware && mMainWin.mSysDataBackupPage != null &&
                    !mMainWin.mSysDataBackupPage.mDataVaultExists)
                {
                    deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "schedulestring", string.Empty);
                }
            }

            mMainWin.DisplayUiPage(UiPage.ConfirmPage);
        }

        /// <summary>
        /// Turning BitLocker on: outside edit mode the match flag is reset and the info dialog is
        /// shown once. Next is enabled only for an already encrypted drive or a matching password,
        /// and focus moves to the password box after the screen refreshes.
        /// </summary>
        private void toggleBitLocker_Checked(object sender, RoutedEventArgs e)
        {
            // Under a site license the lock-on-backup option keeps the enabled state it had before
            // this handler, whatever the steps in between do.
            bool enabled = false;
            if (SiteLicenseConfig.Instance.SiteLicenseEnabled)
            {
                enabled = stackLockOnBackup.IsEnabled;
            }
            IsBitLockerTurnedOn = true;
            if (!CtrlBackupJobList.mEdit)
            {
                IsPasswordMatch = false;        // need to clear the password check on first init
            }

            if (!CtrlBackupJobList.mEdit)
            {
                DisplayBitLockerInfo();
            }
            if (SiteLicenseConfig.Instance.SiteLicenseEnabled)
            {
                stackLockOnBackup.IsEnabled = enabled;
            }
            mMainWin.btnNext.IsEnabled = mBitLockerOnEntry || IsPasswordMatch ? true : false;  // Allow no change

            // Allow a moment for the screen to refresh
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                new ThreadStart(delegate
                {
                    Keyboard.Focus(pbPassword);     // returns focus when dialog closes
                    FocusManager.SetFocusedElement(this, pbPassword);  // otherwise they can't change password!
                }));
        }

        /// <summary>
        /// Turning BitLocker off clears the passwords and path and always allows Next, since no
        /// encryption data is needed.
        /// </summary>
        private void toggleBitLocker_Unchecked(object sender, RoutedEventArgs e)
        {
            IsBitLockerTurnedOn = false;
            pbPassword.Password = "";
            pbVerify.Password = "";
            editBrowsePath.Text = "";
            mMainWin.btnNext.IsEnabled = true;
        }

        /// <summary>
        /// Sends the new password to the service and freezes the page; ChangePassword in this class
        /// clears the wait cursor and enables the page again. CheckInvalidCharacter rejects double
        /// quotes, so the password cannot break out of the quoted /ENCPASS argument.
        /// </summary>
        private void btnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            mMainWin.btnNext.IsEnabled = false;
            mMainWin.btnBack.IsEnabled = false;
            gridEncryption.IsEnabled = false;
            this.Cursor = Cursors.Wait;
            PipeServer.MessageStruct messageStruct = default(PipeServer.MessageStruct);
            messageStruct.message = "/ENCPASS \"" + pbPassword.Password + "\"";
            messageStruct.id = PipeServer.MessageFlag.EncryptChangePassword;
            MainWindow.mAppLog.LogText("CtrlEncryption: SendMessage=EncryptChangePassword");
            MainWindow.mServicePipe.SendMessage(messageStruct);
        }

        /// <summary>
        /// One button both locks and unlocks: a locked volume gets an unlock request, which needs a
        /// password; otherwise a lock request is sent. The page stays frozen until LockVolumes or
        /// UnlockVolumes enables it again.
        /// </summary>
        private void btnUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (mBackupConfig.BitLockerLocked && String.IsNullOrEmpty(pbPassword.Password))
            {
                new PopupDialog(AppStrings.Encrypt_BitLocker, "Please enter your password").ShowDialog();
                return;
            }
            mMainWin.btnNext.IsEnabled = false;
            mMainWin.btnBack.IsEnabled = false;
            gridEncryption.IsEnabled = false;
            this.Cursor = Cursors.Wait;
            PipeServer.MessageStruct messageStruct = default(PipeServer.MessageStruct);
            messageStruct.message = "/ENCPASS \"" + pbPassword.Password + "\"";
            if (mBackupConfig.BitLockerLocked)
            {
                messageStruct.id = PipeServer.MessageFlag.EncryptUnlockVolumes;
                MainWindow.mAppLog.LogText("CtrlEncryption: SendMessage=EncryptUnlockVolumes");
            }
            else
            {
                messageStruct.id = PipeServer.MessageFlag.EncryptLockVolumes;
                MainWindow.mAppLog.LogText("CtrlEncryption: SendMessage=EncryptLockVolumes");
            }
            MainWindow.mServicePipe.SendMessage(messageStruct);
        }

        /// <summary>
        /// For Windows 7 and the transfer build the key folder is the only required field, so
        /// picking one enables Next.
        /// </summary>
        private void Browse_ClickHandler(object sender, RoutedEventArgs e)
        {
            var folderDialog = new FolderBrowserDialog(false) { Owner = mMainWin };
            if (folderDialog.ShowDialog().GetValueOrDefault() == true)
            {
                editBrowsePath.Text = folderDialog.DisplayFolder;
                if (IsWin7OrTransferVersion)
                    mMainWin.btnNext.IsEnabled = true;      // there's only one field to fill in
            }
        }

        /// <summary>
        /// Auto-unlock rules out lock-on-backup and a stored password, so turning it on disables
        /// and unchecks both and tells the service to stop locking on completion. Setting IsChecked
        /// from code does not raise Click, so toggleStorePassword_Click does not run here. In edit
        /// mode the toggle is also sent to the service, and AutoUnlockStatus handles the result.
        /// </summary>
        private void btnAutoUnlock_Click(object sender, RoutedEventArgs e)
        {
            stackLockOnBackup.IsEnabled = toggleAutoUnlock.IsChecked == false;
            stackStorePassword.IsEnabled = toggleAutoUnlock.IsChecked == false;
            stackStorePassword.ToolTip = toggleAutoUnlock.IsChecked.GetValueOrDefault() ?
                "If you select to auto-unlock the drive whenever it's connected,\r\nscheduled backups won't need to unlock the drive." :
                "Scheduled backups with BitLocker can run unattended,\r\nbut require access to your password. Select this option\r\nto encrypt and store your password on this PC.\r\n\r\nYou can't schedule BitLocker backups with this option\r\nturned off.";
            stackLockOnBackup.ToolTip = toggleAutoUnlock.IsChecked.GetValueOrDefault() ?
                "If you select to auto-unlock the drive whenever it's connected,\r\nyou won't be able to lock the drive when backups complete." :
                AppStrings.Encrypt_ToolTipLockOnCompletion;
            // Store-password follows the opposite of auto-unlock: on gives false, off gives true.
            toggleStorePassword.IsChecked = toggleAutoUnlock.IsChecked == false;
            if (toggleAutoUnlock.IsChecked.GetValueOrDefault())
            {
                toggleLockOnBackup.IsChecked = false;
                BackupConfig.Instance.BitLockerLockOnCompletion = false;
                PipeServer.MessageStruct messageStruct = default(PipeServer.MessageStruct);
                messageStruct.id = PipeServer.MessageFlag.EncryptLockOnComplete;
                messageStruct.message = "0"; // always clear when turning auto-unlock on
                // The config flag was set false just above, so this log always ends in "0".
                MainWindow.mAppLog.LogText("btnAutoUnlock_Click: SendMessage=EncryptLockOnComplate" +
                    (BackupConfig.Instance.BitLockerLockOnCompletion ? "1" : "0"));
                MainWindow.mServicePipe.SendMessage(messageStruct);
            }
            if (IsEditEnabled)
            {
                this.Cursor = Cursors.Wait;
                PipeServer.MessageStruct messageStruct = default(PipeServer.MessageStruct);
                messageStruct.message = "/ENCAUTO " + (toggleAutoUnlock.IsChecked.GetValueOrDefault() ? "1" : "0");
                messageStruct.id = PipeServer.MessageFlag.EncryptToggleAutoUnlock;
                MainWindow.mAppLog.LogText("btnAutoUnlock_Click: SendMessage=EncryptToggleAutoUnlock");
                MainWindow.mServicePipe.SendMessage(messageStruct);
            }
        }

        /// <summary>
        /// Sends the lock-on-completion choice to the service right away in every mode; only edit
        /// mode shows a confirmation dialog.
        /// </summary>
        private void btnLockOnBackup_Click(object sender, RoutedEventArgs e)
        {
            BackupConfig.Instance.BitLockerLockOnCompletion = toggleLockOnBackup.IsChecked.GetValueOrDefault() ? true : false;
            PipeServer.MessageStruct messageStruct = default(PipeServer.MessageStruct);
            messageStruct.id = PipeServer.MessageFlag.EncryptLockOnComplete;
            messageStruct.message = BackupConfig.Instance.BitLockerLockOnCompletion ? "1" : "0"; 
            MainWindow.mAppLog.LogText("btnLockOnBackup_Click: SendMessage=EncryptLockOnComplate" +
                    (BackupConfig.Instance.BitLockerLockOnCompletion ? "1" : "0"));
            MainWindow.mServicePipe.SendMessage(messageStruct);
            if (IsEditEnabled)
            {
                var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker, AppStrings.App_Success);
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Checking stores the encrypted password on the device at once and marks BitLocker as
        /// scheduled; with an empty password the check is undone and nothing is stored. Unchecking
        /// clears the stored string.
        /// </summary>
        private void toggleStorePassword_Click(object sender, RoutedEventArgs e)
        {
            var deviceList = new DeviceList(false, true, MainWindow.mAppLog);
            if (toggleStorePassword.IsChecked.GetValueOrDefault())
            {
                if (pbPassword.Password == string.Empty) // ignore click if not valid
                {
                    new PopupDialog(AppStrings.Encrypt_BitLocker, "Please enter your password").ShowDialog();
                    toggleStorePassword.IsChecked = false;
                    return;
                }
                mBackupConfig.IsBitLockerOnSchedule = true;
                var company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
                    typeof(AssemblyCompanyAttribute), false)).Company;
                deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "schedulestring",
                    AESThenHMAC.SimpleEncryptWithPassword(pbPassword.Password, company, null));
            }
            else
            {
                mBackupConfig.IsBitLockerOnSchedule = false;
                deviceList.UpdateDevice(deviceList.mBackupDevice.deviceSignature, "schedulestring", string.Empty);
            }
        }

        /// <summary>
        /// Validates each change to the password: a rejected character rolls the box back to the
        /// last valid text and beeps. Otherwise the strength is rated and the match rechecked once
        /// the length reaches the minimum, and the Next button is set. For example, with minimum 8,
        /// "abc" clears the strength label and the match flag.
        /// </summary>
        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Skips the event raised by the rollback write below, then resets so the next real
            // edit is checked.
            if (mIgnoreChange)
            {
                mIgnoreChange = false;
                return;
            }

            // When a quote or space is found, CheckInvalidCharacter clears the box itself and
            // returns false, so the code goes on and records the empty text as the last valid
            // password.
            if (CheckInvalidCharacter())        // display a message when matching a non-alpha
            {
                mIgnoreChange = true;
                pbPassword.Password = mLastValidPassword;
                // Puts the caret at the end of the restored text; PasswordBox has no public
                // selection method, hence the reflection helper.
                SetSelection(pbPassword, pbPassword.Password.Length, 0);
                System.Console.Beep(5000, 250);
                return;
            }
            mLastValidPassword = pbPassword.Password;

            if (pbPassword.Password.Length >= mGpPasswordMinimum)
            {
                CheckPasswordStrength();
                IsPasswordMatch = pbPassword.Password.Equals(pbVerify.Password) ? true : false;
            }
            else
            {
                IsPasswordMatch = false;
                PasswordStrength = string.Empty;
            }
            if (MainWindow.ArgsIsInstallation && OSVersionInfo.IsWin7)        // there is no password verification in Win7
            {
                // In a Windows 7 install the key path, not the password, decides: Next is disabled
                // only when the drive had no BitLocker and no path is set.
                mMainWin.btnNext.IsEnabled = !mBitLockerOnEntry && editBrowsePath.Text.Length == 0 ? false : true;  // set by editBrowsePath and not pwd
            }
            else
            {
                // Next is disabled only when the drive had no BitLocker on entry and the passwords
                // don't match.
                mMainWin.btnNext.IsEnabled = !mBitLockerOnEntry && !IsPasswordMatch ? false : true;
            }
        }

        /// <summary>
        /// Calls PasswordBox's non-public Select(start, length) through reflection; it throws if
        /// that method is not found.
        /// </summary>
        private void SetSelection(PasswordBox passwordBox, int start, int length)
        {
            passwordBox.GetType().GetMethod("Select",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(passwordBox, new object[] { start, length });
        }

        /// <summary>
        /// Rechecks the match from the verify side, using the same length and equality rule as the
        /// password box.
        /// </summary>
        private void pbVerify_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Must enter at least the minimum number of chars and match password exactly
            bool passwordMatch = pbVerify.Password.Length >= mGpPasswordMinimum &&
                pbVerify.Password.Equals(pbPassword.Password);
            if (passwordMatch && !mIsNumMsgDisplayed)
            {
                mIsNumMsgDisplayed = true;
            }
            IsPasswordMatch = passwordMatch;
            mMainWin.btnNext.IsEnabled = !mBitLockerOnEntry && !IsPasswordMatch ? false : true;
            if (MainWindow.ArgsIsInstallation && OSVersionInfo.IsWin7)        // there is no password verification in Win7
            {
                // Windows 7 install overrides the result: Next stays disabled here and is
                // controlled by the password box and path instead.
                mMainWin.btnNext.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reads the BitLocker policy values under HKLM; a missing key or value leaves the
        /// defaults. Each value is cast to int, so a value that is not a DWORD throws and is
        /// logged, without affecting the other value.
        /// </summary>
        private void ReadGroupPolicyPasswordRequirements()
        {
            try
            {
                string gpPath = "SOFTWARE\\Policies\\Microsoft\\FVE";
                RegistryKey gpBaseKey = Registry.LocalMachine.OpenSubKey(gpPath, false);
                if (gpBaseKey != null)
                {
                    try
                    {
                        var obj = gpBaseKey.GetValue("MinimumPIN");
                        if (obj != null)
                        {
                            // Policy can only raise the minimum: 6 keeps 8, 10 makes it 10.
                            if ((int)obj > mGpPasswordMinimum)
                                mGpPasswordMinimum = (int)obj;
                        }
                    }
                    catch (Exception e)
                    {
                        MainWindow.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: MinimumPIN exception error=" + e.Message);
                    }
                    try
                    {
                        var obj = gpBaseKey.GetValue("UseEnhancedPin");
                        if (obj != null)
                        {
                            // Only the value 1 allows any characters; any other number switches on
                            // the stricter checks.
                            mGpIsEnhancedPin = ((int)obj == 1);
                        }
                    }
                    catch (Exception e)
                    {
                        MainWindow.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: UseEnhancedPin exception error=" + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.mAppLog.LogError("ReadGroupPolicyPasswordRequirements: Exception error=" + e.Message);
            }
        }

        /// <summary>
        /// Returns true when the password contains a character the current policy forbids. Quotes
        /// and spaces are handled apart: the user is told, the box is cleared and false is
        /// returned. With the enhanced-PIN policy nothing else is rejected; otherwise digits, the
        /// listed punctuation and, per the regex, any lowercase letter make it return true.
        /// </summary>
        private bool CheckInvalidCharacter()
        {
            // don't allow a quote or space char as per MS format Description:
            //The TPM password must not begin or end with a space or include consecutive spaces,
            //and must not include any double quotes.

            if (pbPassword.Password.IndexOfAny(new char[] { '\'', '\"', ' ' }) != -1)
            {
                new PopupDialog(AppStrings.Encrypt_BitLocker, AppStrings.Encrypt_msgNoQuotes).ShowDialog();
                pbPassword.Password = string.Empty;
                return false;
            }

            // if any password allowed then OK
            if (mGpIsEnhancedPin)
                return false;

            // digits are not accepted
            if (pbPassword.Password.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }) != -1)
                return true;

            // if a puncuation or special character found, return that there is a bad char
            if (pbPassword.Password.IndexOfAny(new char[] { '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '_', '+', '=', '[', '{', ']', '}', ';', ':', '<', '>', '|', '.', '/', '?', ',', '\\', '\'', '\"', '-' }) != -1)
                return true;

            // Look for lower case letters
            if (System.Text.RegularExpressions.Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ", System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace))
                return true;

            return false;
        }

        /// <summary>
        /// Scores one point each for a digit, a listed special character, an uppercase letter and a
        /// lowercase letter, plus one for length of 12 or more and one more for 16 or more, then
        /// maps the 0–6 score to a label and colour. Example: "Backup2024!x" has all four kinds and
        /// length 12, so it scores 5 and is shown as Great.
        /// </summary>
        private void CheckPasswordStrength()
        {
            int passReqs = 0;
            if (pbPassword.Password.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }) != -1)
                passReqs++;
            if (pbPassword.Password.IndexOfAny(new char[] { '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '_', '+', '=', '[', '{', ']', '}', ';', ':', '<', '>', '|', '.', '/', '?', ',', '\\', '\'', '\"', '-' }) != -1)
                passReqs++;
            // The anchored \S{1,} means the whole password must be free of whitespace for the
            // letter checks to count; CheckInvalidCharacter already rejects spaces.
            if (System.Text.RegularExpressions.Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Lu})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ", System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace))
                passReqs++;
            if (System.Text.RegularExpressions.Regex.IsMatch(pbPassword.Password, @"
                                      ^              # Match the start of the string
                                       (?=.*\p{Ll})  # Positive lookahead assertion, is true when there is a non-letter
                                       \S{1,}        # At least 1 non whitespace characters
                                      $              # Match the end of the string
                                     ", System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace))
                passReqs++;
            if (pbPassword.Password.Length >= 12)
                passReqs++;
            if (pbPassword.Password.Length >= 16)
                passReqs++;
            switch (passReqs)
            {
                // A score of 0 sets only the label and keeps the previous colour.
                case 0:
                    PasswordStrength = AppStrings.Encrypt_PasswordStrengthNone;
                    break;
                case 1:
                    PasswordStrength = AppStrings.Encrypt_PasswordStrengthWeak;
                    PasswordStrengthColor = new SolidColorBrush(global::Shared.SkinSettingsAccess.IsAosUi ? Colors.Black : Colors.Red);
                    break;
                case 2:
                    PasswordStrength = AppStrings.Encrypt_PasswordStrengthFair;
                    PasswordStrengthColor = new SolidColorBrush(global::Shared.SkinSettingsAccess.IsAosUi ? Colors.Black : Colors.DarkOrange);
                    break;
                case 3:
                    PasswordStrength = AppStrings.Encrypt_PasswordStrengthGood;
                    PasswordStrengthColor = new SolidColorBrush(global::Shared.SkinSettingsAccess.IsAosUi ? Colors.Black : Colors.Green);
                    break;
                case 4:
                    PasswordStrength = AppStrings.Encrypt_PasswordStrengthVeryGood;
                    PasswordStrengthColor = new SolidColorBrush(global::Shared.SkinSettingsAccess.IsAosUi ? Colors.Black : Colors.Blue);
                    break;
                case 5:
                    PasswordStrength = AppStrings.Encrypt_PasswordStrengthGreat;
                    PasswordStrengthColor = new SolidColorBrush(global::Shared.SkinSettingsAccess.IsAosUi ? Colors.Black : Colors.Blue);
                    break;
                case 6:
                    PasswordStrength = AppStrings.Encrypt_PasswordStrengthExcellent;
                    PasswordStrengthColor = new SolidColorBrush(global::Shared.SkinSettingsAccess.IsAosUi ? Colors.Black : Colors.Blue);
                    break;
            }
        }

        /// <summary>
        /// Explains what BitLocker will ask for: the key message alone for the cloning build,
        /// otherwise the password message followed by the key message.
        /// </summary>
        private void DisplayBitLockerInfo()
        {
            if (mPopupDisplayed)
                return;
            mPopupDisplayed = true;
            var dlg = new PopupDialog(AppStrings.Encrypt_BitLocker);
            if (mBackupConfig.ConfigCloningSoftware)
            {
                dlg.tbMessage.Inlines.Add(new Run { Text = AppStrings.Encrypt_Msg_Key });
            }
            else
            {
                dlg.tbMessage.Inlines.Add(new Run { Text = AppStrings.Encrypt_Msg_Psw });
                dlg.tbMessage.Inlines.Add(new Run { Text = "\r\n\r\n" });
                dlg.tbMessage.Inlines.Add(new Run { Text = AppStrings.Encrypt_Msg_Key });
            }
            dlg.ShowDialog();
        }
    }
}
