/*
 * Shows a password prompt that gets the encrypted-volume status from a background service over a
 * pipe and sends it lock, unlock, auto-unlock and lock-on-completion requests. The constructor
 * ends the process unless the pipe is connected and the command line holds /LockStatus. Otherwise
 * it keeps the window hidden, subscribes MessageReceived to the pipe and asks for the device
 * status from a worker thread. MessageReceived decodes each reply with GetServerMessage and
 * updates controls through the dispatcher. Handlers that send a request disable controls and show
 * a wait cursor until the matching "Done" reply re-enables them. OnClosing ends the process with
 * Environment.ExitCode.
 */
using BackupUtilities;
using Shared;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WPFSpark;

namespace PasswordPrompt
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// GetButtonStyle uses these values to pick a button style. None and the grid, caption and
        /// header values have no case there, so they always get null.
        /// </summary>
        public enum UiType
        {
            None,
            Next,
            Back,
            Help,

            GridHelp,
            GridDevCap,

            TrnMain,
            TrnFlyover,

            MainCaption,
            SmallCaption,
            Header,
            HeaderDark,
            Normal,
            NormalSmall,
            NormalVerySmall,
            NormalTiny,
            NormalLarge
        }

        /// <summary>
        /// With the AOS skin, each handled kind maps to its own named resource. Any other skin
        /// gives every handled kind the shared "GlassButton2" style. FindResource throws if a key
        /// is missing, and "as Style" yields null if the resource is not a Style.
        /// </summary>
        public Style GetButtonStyle(UiType type)
        {
            if (SkinSettingsAccess.IsAosUi)
            {
                switch (type)
                {
                    case UiType.Next:
                        return FindResource("NormalButtonNext") as Style;
                    case UiType.Back:
                        return FindResource("NormalButtonBack") as Style;
                    case UiType.Help:
                        return FindResource("NormalHelp") as Style;

                    case UiType.TrnMain:
                        return FindResource("NormalMainTrn") as Style;
                    case UiType.TrnFlyover:
                        return FindResource("NormalMainTrnFlyover") as Style;

                    case UiType.Normal:
                        return FindResource("NormalButton") as Style;
                    case UiType.NormalSmall:
                        return FindResource("NormalButtonSmall") as Style;
                    case UiType.NormalVerySmall:
                        return FindResource("NormalButtonVerySmall") as Style;
                    case UiType.NormalTiny:
                        return FindResource("NormalButtonTiny") as Style;
                    case UiType.NormalLarge:
                        return FindResource("NormalButtonLarge") as Style;
                }
            }
            else
            {

                // Help and TrnFlyover are not listed here, so outside the AOS skin they fall
                // through to null.
                switch (type)
                {
                    case UiType.Next:
                    case UiType.Back:
                    case UiType.TrnMain:

                    case UiType.Normal:
                    case UiType.NormalLarge:
                    case UiType.NormalSmall:
                    case UiType.NormalVerySmall:
                    case UiType.NormalTiny:

                        return FindResource("GlassButton2") as Style;
                };
            }

            // Reached for every value that the active skin's switch does not handle.
            return null;
        }

        /// <summary>
        /// Starts true in the constructor. MessageReceived sets it to false after a successful lock
        /// or unlock, unless /ForceUnlock was given. At that point the window also grows to 402
        /// high.
        /// </summary>
        public bool IsCollapsed
        {
            get { return (bool)GetValue(IsCollapsedProperty); }
            set { SetValue(IsCollapsedProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsCollapsed.
        // This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsCollapsedProperty =
            DependencyProperty.Register("IsCollapsed", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        /// <summary>
        /// Holds every command-line argument, the executable path first, each followed by a space.
        /// Switches are tested with Contains, so a switch matches anywhere in this text. For
        /// example, "app.exe /LockStatus " contains "/LockStatus".
        /// </summary>
        private static string mArgumentList = string.Empty;
        private static Logging mLog = new Logging(Logging.LogFile.Service);

        /// <summary>
        /// The constructor checks Connected before building any UI, and OnClosing disposes the
        /// pipe.
        /// </summary>
        private BackupUtilities.PipeClient mServicePipe = new BackupUtilities.PipeClient(BackupUtilities.PipeAccess.Service, Logging.LogFile.Service);

        /// <summary>
        /// Both flags start true, so setting the toggles in the constructor sends nothing to the
        /// service. The worker thread clears them only after the status request has been sent.
        /// </summary>
        bool mIgnoreLock = true;
        bool mIgnoreUnlock = true;
        /// <summary>
        /// Set by /NoOptions. It hides Continue, and a successful lock or unlock then closes the
        /// window at once with exit code 1.
        /// </summary>
        bool mNoOptions = false;
        /// <summary>
        /// Set by /ForceUnlock. It keeps the window collapsed after a successful lock or unlock.
        /// </summary>
        static bool mForceUnlock = false;

        /// <summary>
        /// Shared configuration. It supplies the starting toggle states and is updated by the
        /// toggle handlers and by service replies.
        /// </summary>
        public static BackupUtilities.BackupConfig mBackupConfig = BackupUtilities.BackupConfig.Instance;

        /// <summary>
        /// The window stays hidden until the status reply arrives. Without /LockStatus, or without
        /// the service, the process exits at once with code 0.
        /// </summary>
        public MainWindow()
        {
            try
            {
                foreach (string arg in Environment.GetCommandLineArgs())
                {
                    mArgumentList += arg + " ";
                }

                // Without a service connection the process ends with code 0 before
                // InitializeComponent runs.
                if (!mServicePipe.Connected)
                {
                    Environment.Exit(0);
                }
                // The window stays hidden until MessageReceived gets the status reply and sets it
                // Visible.
                Visibility = Visibility.Hidden;

                InitializeComponent();

                // OnClosing stops this thread again.
                CloseAutoPlay.StartClosePopupThread();

                // Loads the skin settings that GetButtonStyle and the gradient converters read.
                SkinSettingsAccess.ReadSettings();

                IsCollapsed = true; ;

                // Bindings inside gridMain, such as the one for IsCollapsed, resolve against this
                // window.
                gridMain.DataContext = this;

                // Only Cancel stays visible, centred in the space Continue would have shared.
                if (mArgumentList.Contains("/NoOptions"))
                {
                    mNoOptions = true;
                    btnContinue.Visibility = Visibility.Hidden;
                    btnCancel.HorizontalAlignment = HorizontalAlignment.Center;
                }

                // The status text stays red until a lock or unlock succeeds.
                tbStatus.Foreground = new SolidColorBrush(Colors.Red);

                FocusManager.SetFocusedElement(this, pbPassword);

                // Lock-on-completion is disabled and forced off whenever auto-unlock is on. For
                // example, if both are true in the configuration, the lock toggle ends up
                // unchecked and disabled.
                toggleAutoUnlock.IsChecked = mBackupConfig.BitLockerAutoUnlock;
                toggleLock.IsEnabled = toggleAutoUnlock.IsChecked == false;
                toggleLock.IsChecked = mBackupConfig.BitLockerLockOnCompletion && toggleAutoUnlock.IsChecked == false;

                mForceUnlock = mArgumentList.Contains("/ForceUnlock");
                // Only this switch keeps the process running and asks the service for the status.
                if (mArgumentList.Contains("/LockStatus"))
                {
                    Topmost = true;
                    // The handler is attached before the request goes out, so the status reply has
                    // a receiver.
                    mServicePipe.MessageFromServer += MessageReceived;
                    // The request is sent from a worker thread rather than the UI thread.
                    Thread loadThread = new Thread(() =>
                    {
                        PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                        message.id = PipeServer.MessageFlag.EncryptGetDeviceStatus;
                        mServicePipe.SendMessage(message);

                        mLog.LogText("chkRemoveBootMenu: SendMessage=EncryptGetDeviceStatus");

                        // From here on the toggle handlers forward user changes to the service.
                        mIgnoreLock = false;
                        mIgnoreUnlock = false;
                    });
                    loadThread.Start();
                }
                else
                {
                    // Without /LockStatus the process ends with code 0 after the UI has been
                    // built.
                    Environment.Exit(0);
                }
            }
            catch (System.Exception ex)
            {
                // Failures are only logged. The window stays in whatever state was reached,
                // possibly still hidden.
                mLog.LogError("MainWindow: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// One button serves both unlock and lock, and its current Content decides which. All three
        /// buttons stay disabled until the matching Done reply arrives. Unlock is enabled again
        /// only when PasswordChanged sees at least eight characters.
        /// </summary>
        private void btnUnlock_Click(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;

            btnUnlock.IsEnabled = false;
            btnCancel.IsEnabled = false;
            btnContinue.IsEnabled = false;

            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            // Content equal to the localized unlock text sends an unlock request. Any other
            // content, such as the "Lock" set by MessageReceived, sends a lock request.
            message.id = btnUnlock.Content.ToString() == PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock ? PipeServer.MessageFlag.EncryptUnlockVolumes : PipeServer.MessageFlag.EncryptLockVolumes;
            // The password is placed between quotes after /ENCPASS, with /RESTORE in front when
            // booted from the backup drive. For example, password abc12345 on that drive gives:
            // /RESTORE /ENCPASS "abc12345".
            message.message = (mBackupConfig.IsBackupDriveBooted ? "/RESTORE " : "") + "/ENCPASS \"" + pbPassword.Password + "\"";
            mServicePipe.SendMessage(message);

            mLog.LogText("chkRemoveBootMenu: SendMessage=" + (btnUnlock.Content.ToString() == PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock ? "EncryptUnlockVolumes" : "EncryptLockVolumes"));

            pbPassword.Password = "";
        }

        /// <summary>
        /// Does nothing while mIgnoreUnlock is true. Otherwise it disables every control, including
        /// both toggle panels, until EncryptToggleAutoUnlockDone arrives.
        /// </summary>
        private void toggleAutoUnlock_Checked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreUnlock)
            {
                mIgnoreUnlock = false;

                this.Cursor = Cursors.Wait;

                btnUnlock.IsEnabled = false;
                btnCancel.IsEnabled = false;
                btnContinue.IsEnabled = false;
                stackAutoUnlock.IsEnabled = false;
                stackLock.IsEnabled = false;

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptToggleAutoUnlock;
                message.message = "/ENCAUTO 1";
                mServicePipe.SendMessage(message);

                mLog.LogText("toggleAutoUnlock_Checked: SendMessage=EncryptToggleAutoUnlock");

                // Unchecking the lock toggle runs toggleLock_Unchecked. That handler turns
                // lock-on-completion off in the configuration and at the service, so both options
                // are never on together.
                if (toggleLock.IsChecked == true)
                {
                    toggleLock.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Sends "/ENCAUTO 0". The lock panel is enabled right away, since lock-on-completion is
        /// allowed again once auto-unlock is off.
        /// </summary>
        private void toggleAutoUnlock_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreUnlock)
            {
                mIgnoreUnlock = false;

                this.Cursor = Cursors.Wait;

                btnUnlock.IsEnabled = false;
                btnCancel.IsEnabled = false;
                btnContinue.IsEnabled = false;
                stackAutoUnlock.IsEnabled = false;
                stackLock.IsEnabled = true;

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptToggleAutoUnlock;
                message.message = "/ENCAUTO 0";
                mServicePipe.SendMessage(message);

                mLog.LogText("toggleAutoUnlock_Unchecked: SendMessage=EncryptToggleAutoUnlock");
            }
        }

        /// <summary>
        /// Updates the configuration locally before sending. MessageReceived handles no reply for
        /// EncryptLockOnComplete, so no controls are disabled here.
        /// </summary>
        private void toggleLock_Checked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreLock)
            {
                mIgnoreLock = false;

                mBackupConfig.BitLockerLockOnCompletion = true;

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptLockOnComplete;
                message.message = "1";

                mLog.LogText("CtrlEncryption: SendMessage=EncryptLockOnComplate -> ON");

                mServicePipe.SendMessage(message);

                mLog.LogText("toggleLock_Checked: Lock on backup completion turned ON");
            }
        }

        /// <summary>
        /// Mirrors toggleLock_Checked with the value "0".
        /// </summary>
        private void toggleLock_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!mIgnoreLock)
            {
                mIgnoreLock = false;

                mBackupConfig.BitLockerLockOnCompletion = false;

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.EncryptLockOnComplete;
                message.message = "0";

                mLog.LogText("CtrlEncryption: SendMessage=EncryptLockOnComplate -> OFF");

                mServicePipe.SendMessage(message);

                mLog.LogText("toggleLock_Unchecked: Lock on backup completion turned OFF");
            }
        }

        /// <summary>
        /// Exit code 1 tells the caller to go on after a successful lock or unlock.
        /// </summary>
        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Environment.ExitCode = 1;
            Close();
        }

        /// <summary>
        /// Hides the window and asks the service to lock the volumes without waiting for a reply.
        /// OnClosing gets null arguments, so it skips base.OnClosed and ends the process with the
        /// current Environment.ExitCode.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Hide();

            PipeServer.MessageStruct message = new PipeServer.MessageStruct();
            message.id = PipeServer.MessageFlag.EncryptLockVolumes;
            mServicePipe.SendMessage(message);

            mLog.LogText("chkRemoveBootMenu: SendMessage=" + (btnUnlock.Content.ToString() == PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock ? "EncryptUnlockVolumes" : "EncryptLockVolumes"));
 
            OnClosing(null, null);
        }

        private void pbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // SecurePassword.Length counts characters, so Unlock needs a password of at least
            // eight characters.
            btnUnlock.IsEnabled = (pbPassword.SecurePassword.Length >= 8);
        }


        private void border_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RectangleGeometry rect = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                8, 8);
        }

        /// <summary>
        /// Stop errors are only logged, and the finally block still runs. It disposes the pipe and
        /// calls base.OnClosed only when real event arguments were passed. It then waits 200 ms and
        /// ends the process, so nothing after Environment.Exit runs.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            try
            {
                CloseAutoPlay.StopClosePopupThread();
            }
            catch (System.Exception ex)
            {
                mLog.LogError("OnClosing: Exception error=" + ex.Message);
            }
            finally
            {
                mServicePipe.Dispose();

                if (e != null)
                {
                    base.OnClosed(e);
                }

                Thread.Sleep(200);

                Environment.Exit(Environment.ExitCode);
            }
        }
        /// <summary>
        /// Copies the first Marshal.SizeOf(MessageStruct) bytes into an unmanaged buffer and
        /// marshals them into the struct. Marshal.Copy throws if the array is shorter than that
        /// size.
        /// </summary>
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
        /// Handles the pipe's MessageFromServer event. The first byte carries the message id, and
        /// replies with other ids are ignored. Control changes go through Dispatcher.Invoke, and
        /// any exception is logged.
        /// </summary>
        public void MessageReceived(byte[] message)
        {
            try
            {
                if (message[0] == (byte)PipeServer.MessageFlag.EncryptGetDeviceStatusDone)
                {
                    mLog.LogText("MessageReceived=EncryptGetDeviceStatusDone");

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (ThreadStart)delegate ()
                    {
                        PipeServer.MessageStruct serverMessage = GetServerMessage(message);

                        // The reply text holds a BitLockerStatus integer and an auto-unlock flag,
                        // separated by a space. A second token of 1 means auto-unlock is on, and
                        // any other number means off. If the second token is missing, an exception
                        // is thrown and logged.
                        string[] parts = serverMessage.message.Split(' ');
                        BackupUtilities.BackupConfig.BitLockerStatus status = (BackupUtilities.BackupConfig.BitLockerStatus)Convert.ToInt32(parts[0]);
                        // Only ENABLED and LOCKED change the configuration, and only by setting a
                        // flag to true. Other statuses leave it as it was.
                        switch (status)
                        {
                            case BackupUtilities.BackupConfig.BitLockerStatus.ENABLED:
                                mBackupConfig.BitLockerEnabled = true;
                                break;

                            case BackupUtilities.BackupConfig.BitLockerStatus.LOCKED:
                                mBackupConfig.BitLockerLocked = true;
                                break;
                        }

                        bool autoUnlock = Convert.ToInt32(parts[1]) == 1 ? true : false;
                        mBackupConfig.BitLockerAutoUnlock = autoUnlock;

                        Visibility = Visibility.Visible;

                        toggleAutoUnlock.IsChecked = autoUnlock ? true : false;

                        // A locked device shows the localized unlock text. Otherwise the button
                        // reads "Lock", so the next click sends EncryptLockVolumes.
                        if (status == BackupUtilities.BackupConfig.BitLockerStatus.LOCKED)
                        {
                            tbStatus.Text = PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusLocked;
                            btnUnlock.Content = PasswordPrompt.Resources.PasswordPromptStrings.btnUnlock;
                        }
                        else
                        {
                            tbStatus.Text = PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusUnlocked;
                            btnUnlock.Content = "Lock";
                        }
                    });
                }
                
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptUnlockVolumesDone ||
                         message[0] == (byte)PipeServer.MessageFlag.EncryptLockVolumesDone)
                {
                    bool locking = message[0] == (byte)PipeServer.MessageFlag.EncryptLockVolumesDone;
                    mLog.LogText(locking ? "MessageReceived=EncryptLockVolumesDone" : "MessageReceived=EncryptUnlockVolumesDone");

                    PipeServer.MessageStruct serverMessage = GetServerMessage(message);
                    // The reply text is an integer, and 1 means success.
                    int status = Convert.ToInt32(serverMessage.message);

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate ()
                    {
                        this.Cursor = null;

                        // With /NoOptions, success closes at once with exit code 1 and skips the
                        // rest.
                        if (status == 1 && mNoOptions)
                        {
                            Environment.ExitCode = 1;
                            Close();
                            return;
                        }

                        btnCancel.IsEnabled = true;
                        stackAutoUnlock.IsEnabled = true;
                        stackLock.IsEnabled = true;

                        // On success the state is recorded and the status turns black. The
                        // password box and prompt are disabled so only Continue remains.
                        if (status == 1)
                        {
                            mBackupConfig.BitLockerLocked = locking;

                            tbStatus.Foreground = new SolidColorBrush(Colors.Black);
                            tbStatus.Text = locking ? PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusLocked : PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusUnlocked;
                            btnContinue.IsEnabled = true;
                            btnUnlock.IsEnabled = false;
                            pbPassword.IsEnabled = false;
                            tbPrompt.IsEnabled = false;
                            if (!mForceUnlock)
                            {
                                IsCollapsed = false;
                                UpdateLayout();
                                // The expanded layout needs 402 units of height, set as both the
                                // height and the minimum.
                                Height = 402;
                                MinHeight = 402;
                            }
                        }
                        else
                        {
                            // On failure Continue stays disabled. Unlock stays disabled until
                            // eight characters are typed again.
                            tbStatus.Foreground = new SolidColorBrush(Colors.Red);
                            tbStatus.Text = PasswordPrompt.Resources.PasswordPromptStrings.BitLockerStatusError;

                            FocusManager.SetFocusedElement(this, pbPassword);
                        }
                    });
                }
                else if (message[0] == (byte)PipeServer.MessageFlag.EncryptToggleAutoUnlockDone)
                {
                    mLog.LogText("MessageReceived=EncryptToggleAutoUnlockDone");

                    PipeServer.MessageStruct serverMessage = GetServerMessage(message);
                    int status = Convert.ToInt32(serverMessage.message);

                    toggleAutoUnlock.Dispatcher.Invoke(DispatcherPriority.Background, (ThreadStart)delegate ()
                    {
                        this.Cursor = null;

                        btnCancel.IsEnabled = true;
                        stackAutoUnlock.IsEnabled = true;
                        // The lock panel is usable only while auto-unlock is off, matching the
                        // rule kept in the constructor.
                        stackLock.IsEnabled = (toggleAutoUnlock.IsChecked == false);

                        // The configuration follows the toggle's state, not the reply's status
                        // value.
                        mBackupConfig.BitLockerAutoUnlock = toggleAutoUnlock.IsChecked == true;

                        // An enabled password box means no lock or unlock has succeeded yet, so
                        // Unlock comes back. Otherwise Continue does.
                        if(pbPassword.IsEnabled)
                        {
                            btnUnlock.IsEnabled = true;
                        }
                        else
                        {
                            btnContinue.IsEnabled = true;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("MessageReceived: Exception=" + ex.Message);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the window be dragged from any point that raises this handler.
            DragMove();
        }
    }
}
