/*
 * Builds, runs and tears down the main wizard window. The constructor runs startup in a fixed
 * order: it reads skin settings, checks the OS and trial state, may hand off to a helper
 * executable and close, connects the service and progress pipes with retries, loads devices and
 * backup jobs, and then picks the first page from the command-line flags. Closing goes through
 * OnClosing, which asks PromptForCancel for confirmation, sends final messages over the service
 * pipe, cleans up jobs and then kills the process. CloseApp queues Close on the dispatcher and
 * marks the close as not coming from the title-bar X. The window centres itself using
 * DPI-corrected coordinates, and ChangeAOSTabConfiguration styles the step tabs.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;
using ScreenAdorner;
using Shared;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>  
	public partial class MainWindow : Window
	{
		// General user interface elements and page defaults
		private bool reenter = true;
		public string mCurrentDevice = string.Empty;
		public string mCurrentSourceDevice = string.Empty;
		/// <summary>
		/// Cleared by the constructor when the device scan ends without a source device; otherwise
		/// it stays true.
		/// </summary>
		private bool mIsSourceInDeviceList = true;
		/// <summary>
		/// Field initializers can only read static members, so ArgsIsInstallation is static here;
		/// OnClosing reads this flag to decide whether to start MessageWindow.exe after the first
		/// completed backup.
		/// </summary>
		public bool mFirstTimeLaunch = ArgsIsInstallation;

        /// <summary>
        /// Registered with a default of false; the constructor reads IsTrialSoftware to choose the
        /// trial branch and to set the Activate button's visibility and data context.
        /// </summary>
        public readonly DependencyProperty IsTrialSoftwareProperty = DependencyProperty.Register("IsTrialSoftware", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        /// <summary>
        /// Startup runs in a fixed order, and several branches end early with mSkipClosingPrompt
        /// set and CloseApp called, so no confirmation is shown. CloseApp only queues the close, so
        /// each early exit also needs its own return to stop the rest of the constructor.
        /// </summary>
        public MainWindow(string args)
		{
            if (Logging.IsDetailedLogging)
            {
                mAppLog.LogVersion();
            }
            // Settings are read first because the title, ProductName in every popup and the
            // IsPelbedorUi and IsAosUi checks below depend on them.
            SkinSettingsAccess.ReadSettings();

            Title = GetTitle();

            // Hooked before any early exit so that every close, including the ones made during
            // startup, passes through OnClosing.
            Closing += OnClosing;

            // Windows XP, 32 or 64 bit, gets an error popup followed by Application.Shutdown with
            // exit code 0.
            if (OSVersionInfo.IsWinXp32or64)
			{
                var msg = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_InvalidOs, false);
                msg.ShowDialog();

                Application.Current.Shutdown(0);
            }

            // Any exception in the trial and upsell handling is only logged, and startup continues
            // with the licence check below.
            try
			{
                if (this.IsTrialSoftware)
                {
                    if (SoftwareTrial.IsTrialExpired)
                    {
                        // Expired trial: MessageWindow.exe is started with /TrialExpired and is
                        // not waited for, then this window is hidden and closed without a prompt.
                        var p = new Process { StartInfo = { FileName = Logging.GetAppPath(false) + @"\MessageWindow.exe", Arguments = @"/TrialExpired" } };
                        p.Start();

                        mSkipClosingPrompt = true;
                        InitializeComponent();
                        Hide();
                        CloseApp();
                        return;
                    }
                    else if (ArgsIsInstallation && !SiteLicenseConfig.Instance.SiteLicenseEnabled)
                    {
                        // Installation run of a trial without a site licence: the upsell window is
                        // shown, and WaitForExit holds startup until the user closes it.
                        var p = new Process { StartInfo = { FileName = Logging.GetAppPath(false) + @"\MessageWindow.exe", Arguments = @"/BackupUpsell" } };
                        p.Start();
                        p.WaitForExit();
                    }
                    
                    SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
                }
                else if (ArgsIsInstallation && !mBackupConfig.IsInitialBackupCompleted && !SkinSettingsAccess.IsPelbedorUi && !mBackupConfig.ConfigExecutiveSoftware && !SiteLicenseConfig.Instance.SiteLicenseEnabled && !ArgsIsScheduledBackup && !mBackupConfig.ConfigWinPE)
                {
                    var p = new Process { StartInfo = { FileName = Logging.GetAppPath(false) + @"\MessageWindow.exe", Arguments = @"/BackupUpsell" } };
                    p.Start();
                    p.WaitForExit();
                    SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
                }
            }
			catch (Exception e)
			{
				mAppLog.LogError("MainWindow: Access trial exception error=" + e.Message);
			}

            // Without a valid licence argument or a job GUID, the window is built, hidden and
            // closed silently.
            if (!(ArgsIsLicenseOk || ArgsIsJobGuid))
			{
				mSkipClosingPrompt = true;
				InitializeComponent();
				Hide();
				CloseApp();
			    return;
			}

			if (ArgsIsScheduledBackup)
			{
				WindowState = WindowState.Minimized;
			}

			// Removes the backup jobs file left from an unfinished setup: either installation has
			// just started, or no job was ever created and no initial backup completed.
			if ((mBackupConfig.IsInstallationJustStarted ||
                (!mBackupConfig.IsBackupJobCreated && !mBackupConfig.IsInitialBackupCompleted))
                && File.Exists(Logging.GetBackupJobsPath()))
			{
				File.Delete(Logging.GetBackupJobsPath());
			}
			
			if (mBackupConfig.IsInstallationJustStarted)
			{
				// The same argument list is forwarded to LicenseAgreement.exe, which takes over,
				// and this instance closes without a prompt.
				var p = new Process { StartInfo = { FileName = Logging.GetAppPath(false) + @"\LicenseAgreement.exe", Arguments = mArgumentList, WorkingDirectory = Logging.GetAppPath(false) } };
				p.Start();

				mSkipClosingPrompt = true;
				CloseApp();
				return;
			}

			if (ArgsIsJobGuid)
			{
				// The GUID is taken as the 36 characters that start 6 characters after "/GUID",
				// which skips the marker and one separator. For "/GUID
				// 0123abcd-0000-0000-0000-000000000000", the marker's index plus 6 lands on the
				// first hex digit. Substring throws if fewer than 36 characters follow, and the
				// Guid constructor throws FormatException on a malformed value.
				mJobs.mCurrentJobGuid = new Guid(mArgumentList.Substring(mArgumentList.IndexOf(@"/GUID") + 6, 36));
			}

			if (ArgsIsInstallation && !ArgsIsRestoreProcess)
			{
                // A fresh installation that is not a restore starts with no recorded boot
                // signature.
                mBackupConfig.OriginalBootSignature = String.Empty;
			}

		    // Named controls such as Row3, MainGrid and gridHelp exist only after this call, so
		    // every layout change below must follow it.
		    InitializeComponent();

		    // CloningSoftware GUI Logic
		    if (mBackupConfig.ConfigCloningSoftware && SkinSettingsAccess.IsPelbedorUi)
		    {
                // Cloning software in the Pelbedor UI: this block restyles the window. Row 3 is 17
                // units tall under WinPE and 7 otherwise.
                Row3.Height = new GridLength(mBackupConfig.ConfigWinPE ? 17 : 7);
                
                // The pack URI loads Background.png from the AppImages assembly, and the logo and
                // square border are blanked so that the background shows through.
                MainGrid.Background = new ImageBrush { ImageSource = new BitmapImage(new Uri(@"pack://application:,,,/AppImages;component/Images/Background.png")) };
		        LogoGrid.Background = Brushes.Transparent;
                imgLogo.Source = null;
		        bdrSquare.BorderBrush = Brushes.Transparent;

                btnNextbtn.Style = FindResource("NextButtonPelbedorStyle") as Style;
                btnBackbtn.Style = FindResource("PELBEDORBackButtonStyle") as Style;

                btnHelp.Style = FindResource("PELBEDORRoundButtonStyle") as Style;
                btnAbout.Style = FindResource("PELBEDORRoundButtonStyle") as Style;

                gridHelp.Width = 85;
		        gridHelp.Height = 28;
		        gridAbout.Width = 85;
                gridAbout.Height = 28;

		        // Back and Next button
		        gridHelp.SetValue(Grid.ColumnProperty, 5);
		        gridHelp.SetValue(Grid.ColumnSpanProperty, 3);
		        gridHelp.Margin = new Thickness(160, 6, 0, 0);
		        btnNextbtn.Width = 140;
                btnBackbtn.Width = 140;
                btnBackbtn.Margin = new Thickness(0, 0, -17, 0);

                // Activation and help button
                gridAbout.SetValue(Grid.ColumnProperty, 7);
                gridAbout.SetValue(Grid.ColumnSpanProperty, 4);
                gridAbout.Margin = new Thickness(3, 6, 0, 0);
		    }

            FormatGrid(ref MainGrid, UiType.GridHelp);

            if (mBackupConfig.ConfigWinPE)
            {
                gridActivate.Visibility = Visibility.Hidden;
            }
            else
            {
                // && binds tighter than ||. The button shows for a trial without a site licence,
                // for cloning in the non-Pelbedor UI, or for express or professional builds.
                gridActivate.Visibility = IsTrialSoftware && !SiteLicenseConfig.Instance.SiteLicenseEnabled || (mBackupConfig.ConfigCloningSoftware && !SkinSettingsAccess.IsPelbedorUi) || mBackupConfig.ConfigExpressSoftware || mBackupConfig.ConfigProfessionalSoftware
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
			// The Activate grid gets the trial flag itself as its data context, for bindings
			// inside the grid.
			gridActivate.DataContext = IsTrialSoftware;

		    TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;

            // Instantiate help message model
            mHelpMessage = gridHelp.FindName("tbHelpMessage") as TextBlock;
		    mHelpMessageHeader = gridHelp.FindName("tbHelpMessageHeader") as TextBlock;
            
            // Bind UI Settings Model to UI WPF Controls
            DataContext = mMwbs;

            // Create a background veil to block the controls while updating
		    mAdroner = new LoadingAdorner(MainDock);
			// tbDemo is always hidden at startup.
			tbDemo.Visibility = Visibility.Hidden;

		    // The service pipe is tried up to 20 times. Each try sleeps 500 ms and then connects,
		    // so a service that never answers blocks the UI thread for about 10 s. A successful
		    // try sleeps another 500 ms and then leaves the loop.
		    int retries = 20;
			
			while (!mServicePipe.Connected && retries > 0)
			{
				Thread.Sleep(500);
				mServicePipe.Connect();
                
				if (mServicePipe.Connected)
				{
					Thread.Sleep(500);
				}
				else
				{
					retries--;
				}
			}

		    if (!mServicePipe.Connected)
			{
				mAppLog.LogError("MainWindow: Service connection failed.");

				var msg = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_ServiceConnect, false);
				msg.ShowDialog();
			}
			else
			{
			    // The progress pipe is tried only after the service pipe is connected, with a
			    // fresh budget of 20 tries and the same timing.
			    retries = 20;

			    while (!mProgressPipe.Connected && retries > 0)
			    {
			        Thread.Sleep(500);
			        mProgressPipe.Connect();

                    if (mProgressPipe.Connected)
                    {
                        Thread.Sleep(500);
                    }
                    else
                    {
                        retries--;
                    }
			    }

			    if (!mProgressPipe.Connected)
			    {
                    mAppLog.LogError("MainWindow: Progress connection failed.");

                    var msg = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Errors_ServiceConnect, false);
                    msg.ShowDialog();
                }
			}

		    // If either pipe is down, the device list file is deleted (any error is ignored) and
		    // the app closes without a prompt, so nothing below runs without both pipes.
		    if (!(mProgressPipe.Connected && mServicePipe.Connected))
		    {
		        try
		        {
		            System.IO.File.Delete(Logging.GetDeviceListPath());
		        }
		        catch (Exception)
		        {
		        }

		        mSkipClosingPrompt = true;
		        CloseApp();
		        return;
		    }

			// Server messages are subscribed to only once both pipes are known to be connected.
			mServicePipe.MessageFromServer += MessageReceived;

			// On installation with autorun not configured, the service is told to switch autorun
			// off with the "/False" argument.
			if (ArgsIsInstallation && !mBackupConfig.ConfigAutorun)
			{
				var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.ToggleAutorun, message = @"/False"};
			    
                mServicePipe.SendMessage(message);
                mAppLog.LogText(@"MainWindow: SendMessage=ToggleAutorun");
			}

			mAppLog.LogText(@"MainWindow: Connection OK");
		    
            if (ArgsIsDriverReboot)
		    {
		        // After a driver reboot, the CreateSchedule message with "/DRIVERREBOOT /DEL" has
		        // the service delete that scheduled task.
		        var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.CreateSchedule, message = @"/DRIVERREBOOT /DEL"};
                mServicePipe.SendMessage(message);

		        mAppLog.LogText(@"MainWindow: Remove driver reboot task");
		    }

		    if (ArgsIsScheduledBackup || ArgsIsJobGuid)
		    {
				// Pause execution for monitor connection if running from schedule
				var d1 = new DeviceList(true, false, mAppLog);
			}

		    // The boot target page is created and placed in row 1 of Tab3Grid before the device
		    // scan, because the device list and source labels below are written into it.
		    mBootTargetPage = new CtrlBootTarget();
            Grid.SetRow(mBootTargetPage, 1);
            Tab3Grid.Children.Add(mBootTargetPage);
		    // The device scan repeats until a source device is found. The count starts at 24 and
		    // is pre-decremented, so there are at most 24 passes of 250 ms each, about 6 s. Under
		    // WinPE the loop stops after the first pass whatever the result.
		    int count = 24;
            do
            {
                Thread.Sleep(250);
                devices = new DeviceRepository(mAppLog);
			} while (--count > 0 && !mBackupConfig.ConfigWinPE && devices.mSourceDevicePtr == null);
			mAppLog.LogText(@"MainWindow: DeviceList OK");

			// The WinPE flash drive click shows pages and the boot target list, so it runs once
			// they and the device list exist.
			if (ArgsIsCreateFlashDriveNow)
			{
			    btnTabItem1Usb_Click(null, null);
			    mAppLog.LogText(@"MainWindow: User chose to access WinPE.");
			}

            // A Secure Boot installation that is not a restore records the source device's id and
            // enables the secure internal option.
            if (ArgsIsInstallation && !ArgsIsRestoreProcess && mBackupConfig.ConfigSecureBootSoftware && devices.mSourceDevicePtr != null)
            {
                mBackupConfig.SecureInternalId = devices.mSourceDevicePtr.DeviceId;
                mBackupConfig.SecureInternalEnable = true;
            }

            // Bare metal restore logic
            if (mBackupConfig.ConfigWinPE && mBackupConfig.ConfigCloningSoftware)
            {
                // Bare-metal restore (WinPE with cloning): the user is offered a VHD restore only
                // when at least one VHD was loaded, and a yes answer switches to the VHD restore
                // page below.
                VhdRepository.Instance.LoadVhds();

                // Check the number of VHD's in the list
                if (VhdRepository.Instance._vhds.Count > 0)
                {
                    var result = new PopupDialog(SkinSettingsAccess.ProductName, @"Would you like to restore from a VHD backup?", true);
                    if (result.ShowDialog()== true)
                    {
                        ArgsIsVhdRestore = true;
                    }
                }
            }

			// The device list view is bound to the repository's device collection whichever branch
			// follows.
			mBootTargetPage.listView1.DataContext = devices._devices;
			
			if (devices != null && devices.mSourceDevicePtr != null)
			{
				mBootTargetPage.lblPage2SourceInterface.Text = devices.mSourceDevicePtr.DeviceInterface;
				mBootTargetPage.lblPage2SourceModel.Text = devices.mSourceDevicePtr.DeviceModel;
				mBootTargetPage.lblPage2SourceCapacity.Text = devices.mSourceDevicePtr.DeviceCapacityStr;
				// The used space is multiplied by 512 before ToFileSize formats it; for example,
				// 2,000,000 becomes 1,024,000,000.
				mBootTargetPage.lblPage2SourceUsed.Text = (devices.mSourceDevicePtr.DeviceUsedSpace*512).ToFileSize();
				mBootTargetPage.lblPage2SourceLetters.Text = devices.mSourceDevicePtr.DriveLetterDisplay;
			}

		    if (devices.mSourceDevicePtr != null)
		    {
                // Checks the boot state against the source disk's signature; the scheduled-backup
                // check below reads the result through IsBackupDriveBooted.
                mBackupConfig.CheckBootDriveStatus(devices.mSourceDevicePtr.DeviceSignature);
            }

			// A scheduled run while booted from the backup drive is refused. It closes through
			// Close directly rather than CloseApp, so closedFromX stays true and OnClosing clears
			// mShutdownStatus.
			if (ArgsIsScheduledBackup && mBackupConfig.IsBackupDriveBooted)
			{
				mAppLog.LogText(@"MainWindow: Illegal BackupSettings access while in restore mode -> paramaters=" + mArgumentList);

				mSkipClosingPrompt = true;
				Close();

                return;
			}

			if (devices.mSourceDevicePtr == null)
			{
				mIsSourceInDeviceList = false;
			}

            // Load backup jobs
			mJobs.LoadBackupJobs();
			devices.ConvertJobItemsFromStringsToLetters();
		    mAppLog.LogText("MainWindow: Load Backup Jobs OK");

		    // The first matching flag picks the start page. The VHD restore and VHD system-job
		    // pages return at once, which skips the job-GUID handling and the RestartMonitor
		    // message below.
		    if (ArgsIsVhdRestore)
		    {
		        DisplayUiPage(UiPage.VhdRestorePage);
		        return;
		    }
		    else if (ArgsIsLoadJobEditor)
		    {
                DisplayUiPage(UiPage.BackupJobListPage);
		    }
		    else if (ArgsIsJobGuid && mJobs.mCurrentJob != null && mJobs.mCurrentJob.IsVhdSystemBackup)
		    {
                DisplayUiPage(UiPage.VhdManagerPage);
                return;
		    }
		    else if (!ArgsIsRestoreProcess && !ArgsIsJobGuid)
			{
				DisplayUiPage(UiPage.InstallPage);
			}
			else if (ArgsIsRestoreProcess)
			{
				//
                // Determine the current backup job during First-time Launch
                // Used for either scheduled backup or the pro-cloning options
                //
				if (mJobs.mCurrentJob == null && mJobs.mSystemJobIndex != -1)
				{
					// System jobs are stored as created but are deleted for any failure.
					mJobs.mCurrentJob = BackupJobRepository.Instance.mJobs[mJobs.mSystemJobIndex];
					mJobs.mCurrentJobGuid = mJobs.mCurrentJob.JobId;
					mAppLog.LogText(@"MainWindow: Updating current job for full-system restore.");
				}
                else if (mJobs.mCurrentJob != null && mJobs.mCurrentJob.IsVhdSystemBackup)
                {
                    mJobs.CreateSystemJob(mJobs.mCurrentJob.VhdSignature);
                }
                else if (mJobs.NoSystemJobsExist)
				{
					mJobs.CreateSystemJob();
				}

				BackupConfig.Instance.StartupBootMenuItemId = string.Empty;
			}

            // Job Guid was passed in, likely from manual run, schedule or BCD link
            if (ArgsIsJobGuid && mJobs.mCurrentJob == null)
			{
                // Bare metal job has been rejected; default to selection wizard
                DisplayUiPage(UiPage.InstallPage);
                btnBack.IsEnabled = false;
			}
            else if (ArgsIsJobGuid)
            {
                if (mJobs.mCurrentJob == null && mBackupConfig.ConfigSurvivalSoftware)
                {
                    DisplayUiPage(UiPage.IntroductionPage);
                    btnBack.IsEnabled = false;
                    return;
                }
                else if (mJobs.mCurrentJob == null || mJobs.mCurrentJob.IsSystemBackup)
				{
					// Auto-link on the drive signature in the bad for system backups
					if (mJobs.mCurrentJob.SourceSignature != null && devices.mDeviceSigLookup.ContainsKey(mJobs.mCurrentJob.SourceSignature))
                    {
						devices.mSourceDevicePtr = devices.mDeviceSigLookup[mJobs.mCurrentJob.SourceSignature];
					}
					
                    // A VHD system job under WinPE opens the VHD manager with mDevice taken from
                    // the signature lookup.
                    if (mJobs.mCurrentJob.IsVhdSystemBackup && mBackupConfig.ConfigWinPE)
				    {
                        mDevice = devices.mDeviceSigLookup["0x12345678"];
                        DisplayUiPage(UiPage.VhdManagerPage);
				        return;
				    }
                    else if (ArgsIsFullSysBackup)
				    {
				        btnBack.IsEnabled = false;
                        DisplayUiPage(UiPage.BootTargetPage);
				        return;
				    }
				}
			    
				if (!ArgsIsRestoreProcess)
			    {
    				mAppLog.LogText(mJobs.mCurrentJob.IsSystemBackup ? @"MainWindow: Launching Incremental System Backup" : @"MainWindow: Launching Incremental Data Backup");
	                
					// The argument is true when a full data backup was asked for or the job's
					// initial backup has not completed. For example, a new job with
					// IsInitialBackupComplete false and no full-backup flag passes true.
					LaunchIncrementalBackup(ArgsIsFullDataBackup || !mJobs.mCurrentJob.IsInitialBackupComplete);
                    return;
			    }
            }
			else if (!ArgsIsRestoreProcess)
			{
				// A normal interactive start, with no job GUID and no restore, asks the service to
				// restart device monitoring.
				var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.RestartMonitor};
			    
                mServicePipe.SendMessage(message);
				mAppLog.LogText(@"MainWindow: SendMessage=StartDeviceWatching");
			}

		    // WinPE and restore runs end on the boot target page with Back disabled, even after a
		    // page was chosen above.
		    if (mBackupConfig.ConfigWinPE || ArgsIsRestoreProcess)
		    {
		        DisplayUiPage(UiPage.BootTargetPage);
                btnBack.IsEnabled = false;
		    }
            
		    // Creating a flash drive shows both navigation buttons, limits the device screen to
		    // flash devices and selects the destination tab. It also starts the thread that closes
		    // AutoPlay popups; OnClosing stops that thread.
		    if (ArgsIsCreateFlashDriveNow)
		    {
		        btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;

		        mBootTargetPage.ConfigureDeviceScreen(DeviceListDisplay.ShowFlashDevice);
		        
                GetHelpMessage(HelpStatePages.FlashDrivePage);
                TabItem3Destination.IsSelected = true;

                CloseAutoPlay.StartClosePopupThread();
                mAppLog.LogText(@"MainWindow: User chose to create a WinPE flash drive.");
            }
		}

		/// <summary>
		/// Centers the Main User Interface Form on the Virtual Desktop covering all displays
		/// </summary>
		private void Window_ContentRendered(object sender, EventArgs e)
		{
			// Reads the desktop window rectangle in pixels, converts both corners to
			// device-independent units and centres the window in them. For example, 1920x1080 at a
			// 1.5 scale becomes 1280x720, and an 800x600 window gets Top 60 and Left 240.
			var virtualScreen = new NativeMethods.Rect();
			NativeMethods.GetWindowRect(NativeMethods.GetDesktopWindow(), ref virtualScreen);
            var topLeft = GetDpiSafeLocation(new Point(virtualScreen.Left, virtualScreen.Top));
			var bottomRight = GetDpiSafeLocation(new Point(virtualScreen.Right, virtualScreen.Bottom));
			
			Top = topLeft.Y + ((bottomRight.Y - topLeft.Y) / 2) - (Height / 2);
			Left = topLeft.X + ((bottomRight.X - topLeft.X) / 2) - (Width / 2);

			mAppLog.LogText(@"Window_ContentRendered: Top=" + Top + @", Left=" + Left);
		}

		/// <summary>
		/// Divides pixel coordinates by the device transform scale: 96 × M11 is the DPI, and x × 96
		/// / DPI equals x / M11, so 1920 at M11 = 1.5 gives 1280. Before the main window has a
		/// presentation source, the point is returned unchanged.
		/// </summary>
		public Point GetDpiSafeLocation(Point location)
		{
			var source = PresentationSource.FromVisual(Application.Current.MainWindow);
			if (source == null) return location;
			
            mAppLog.LogText(@"GetDpiSafeLocation: TransformToDevice.M11=" + source.CompositionTarget.TransformToDevice.M11.ToString(@"N2") + @", TransformToDevice.M22=" + source.CompositionTarget.TransformToDevice.M22.ToString(@"N2"));

            double dpiX = 96 * source.CompositionTarget.TransformToDevice.M11;
			double dpiY = 96 * source.CompositionTarget.TransformToDevice.M22;

			return new Point(location.X * 96 / dpiX, location.Y * 96 / dpiY);
		}

		/// <summary>
		/// Asks the user to confirm closing; returns false when the user declines.
		/// </summary>
		private bool PromptForCancel()
		{
			// Returns true to let the close go on. Scheduled backups neither prompt nor send
			// cancel messages here. Pending reboot or shutdown, flash-drive mode, the skip flag,
			// the VHD manager and the job-list and results tabs all skip the question but still
			// cancel a running backup or format.
			try
			{
				if (!ArgsIsScheduledBackup)
				{
					if (!(mRebootStatus || mShutdownStatus || ArgsIsCreateFlashDriveNow || mSkipClosingPrompt || ArgsIsLoadVhdManager || TabItemJobList.IsSelected || TabItem7Results.IsSelected))
					{
						if (TabItem6Backup.IsSelected)
						{
							// A running backup is paused while the dialog is open and resumed if
							// the user declines.
							var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.PauseBackup};
						    
                            mServicePipe.SendMessage(message);
							mAppLog.LogText(@"OnClosing: SendMessage=PauseBackup");
						}

					    var msgbody = String.Empty;
                        // The early-exit message reports that the first job was created; for that
                        // case the third dialog argument is false.
                        bool isEarlyExit = (mConfirmPage != null && mConfirmPage.mExitEarly == true);
						if (isEarlyExit)
						{
							msgbody = @"You have successfully created your first backup job!" + "\r\n\r\n" + @"Your first full-system backup will launch at the scheduled time.";
						}
                        else if (ArgsIsRestoreProcess)
                        {
                            msgbody = AppStrings.App_Msg_NoRestoredDrive + "\r\n\r\n" + AppStrings.App_Msg_CancelBackup;
                        }
						else if (!mBackupConfig.IsInitialBackupCompleted && !TabItemJobList.IsSelected && !mBackupConfig.ConfigCloningSoftware)
						{
							// The "@" placeholder in the resource string is replaced with the
							// product name.
							msgbody = AppStrings.App_Msg_NoBootableDrive.Replace(@"@", SkinSettingsAccess.ProductName) + "\r\n\r\n" + AppStrings.App_Msg_CancelBackup;
						}
						else
						{
							msgbody = AppStrings.App_Msg_CancelBackup;
						}

						var msg = new PopupDialog(SkinSettingsAccess.ProductName, msgbody, !isEarlyExit);
						var reply = msg.ShowDialog();

                        if (reply == false)
                        {
							if (TabItem6Backup.IsSelected)
							{
								var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.ResumeBackup};
                                mServicePipe.SendMessage(message);
								mAppLog.LogText(@"OnClosing: SendMessage=ResumeBackup");
							}

							return false;
						}
					}

					// Reached after the user accepts or when no prompt applies: a running backup
					// or format is cancelled. The null-conditional checks allow for tabs that are
					// not yet created.
					if (TabItem6Backup?.IsSelected == true || TabItem5Formatter?.IsSelected == true)
					{
						var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.CancelBackup};
					    
                        mServicePipe.SendMessage(message);
						mAppLog.LogText(@"OnClosing: SendMessage=CancelBackup");
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure is only logged, and the method still returns true, so the close is
				// not blocked.
				mAppLog.LogError(@"PromptForCancel: Exception error=" + ex.Message);
			}

			return true;
		}

        public void CloseApp()
        {
            // Close is queued at Send priority instead of running inline, so a caller such as the
            // constructor finishes its current step and returns first. Clearing closedFromX keeps
            // OnClosing from resetting mShutdownStatus.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
            new ThreadStart(() =>
            {
                // Can't use DialogResult at this point; due to message dialog thread closure
                closedFromX = false;
                this.Close();
            }));

        }

        /// <summary>
        /// Stays true for a close from the title bar or a direct Close call; CloseApp and a
        /// declined prompt set it to false.
        /// </summary>
        private bool closedFromX = true;
        /// <summary>
        /// Form close event handler
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While a declined close is settling, a repeated close request returns at once,
            // without the prompt or any of the cleanup below.
            if (NoDoubleClose)
            {
                return;
            }

            if (closedFromX == true)
            {
                // A close by the user from the title bar drops any pending shutdown request, so
                // the finally block takes the reboot or normal path instead.
                mShutdownStatus = false;
            }

            if (!NoClosePrompt && !PromptForCancel())
            {
                NoDoubleClose = true;
                closedFromX = false;
                
                // The close is cancelled, and NoDoubleClose is cleared at ApplicationIdle
                // priority, once the dispatcher has finished the pending work.
                e.Cancel = true;

                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new ThreadStart(() =>
                {
                    NoDoubleClose = false;
                }));

                return;
            }
            
            try
            {
                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                
                // Setup was abandoned before any job existed: the jobs file is removed and a
                // CreateSchedule message with "/GUID <current guid> /R" is sent for the current
                // job.
                if (!mBackupConfig.IsBackupJobCreated && !mBackupConfig.IsInitialBackupCompleted && !mBackupConfig.ConfigCloningSoftware)
                {
                    // Cancel failed jobs
                    if (System.IO.File.Exists(Logging.GetBackupJobsPath()))
                    {
                        System.IO.File.Delete(Logging.GetBackupJobsPath());
                    }

                    message.id = PipeServer.MessageFlag.CreateSchedule;
                    message.message = @"/GUID " + mJobs.mCurrentJobGuid + @" /R";

                    mServicePipe.SendMessage(message);
                    mAppLog.LogText(@"OnClosing: SendMessage=CreateSchedule");
                }

                if (mBackupConfig.ConfigCloningSoftware && !(mShutdownStatus || mRebootStatus) && !Logging.IsDebuggingActive)
				{
					// killing the windows service will recycle it which is what we need to force a schedule rebuild.
					message.id = PipeServer.MessageFlag.StopAllServices;
					mServicePipe.SendMessage(message);
					mAppLog.LogText(@"OnClosing: SendMessage=StopAllServices");
				}
				else 
				{
                    // Pending job-name edits are written before the monitor is restarted.
                    if (mBackupJobListPage != null)
                    {
                        mBackupJobListPage.FlushJobNameChanges();
                    }

                    if (!(mBackupConfig.ConfigCloningSoftware || (mShutdownStatus || mRebootStatus)))
                    {
                        // Device monitoring restarts only for a normal close: no cloning software,
                        // and no shutdown or reboot pending.
                        message.id = PipeServer.MessageFlag.RestartMonitor;
                        mServicePipe.SendMessage(message);
                        mAppLog.LogText(@"OnClosing: SendMessage=StartDeviceWatching");
                    }

					// A backup or format still running on its tab is cancelled, whether or not
					// PromptForCancel already ran.
					if (TabItem6Backup?.IsSelected == true || TabItem5Formatter?.IsSelected == true)
					{
					    var cancelMessage = new PipeServer.MessageStruct { id = PipeServer.MessageFlag.CancelBackup };
					    mServicePipe.SendMessage(cancelMessage);
						mAppLog.LogText(@"OnClosing: SendMessage=CancelBackup");
					}
				}

				CloseAutoPlay.StopClosePopupThread();
			}
			catch (Exception ex)
			{
				mAppLog.LogError(@"OnClosing: Exception error=" + ex.Message);
			}
			finally
			{
				// Cleanup failed or unused jobs
				BackupJobRepository.Inst.RemoveUnusedJobs();

                if (mSysRpOffForEdit != String.Empty)
                {
                    var message = new PipeServer.MessageStruct { id = PipeServer.MessageFlag.TargetStatus, message = @"/L 1 /D " + mSysRpOffForEdit };
                    mServicePipe.SendMessage(message);
                    mAppLog.LogText(@"CtrlFullSystemScheduler: SendMessage=TargetStatus");
                }

                if (mVhdRpOffForEdit != String.Empty)
                {
                    var message = new PipeServer.MessageStruct { id = PipeServer.MessageFlag.TargetStatus, message = @"/L 1 /D " + mVhdRpOffForEdit };
                    mServicePipe.SendMessage(message);
                    mAppLog.LogText(@"CtrlFullSystemScheduler: SendMessage=TargetStatus");
                }

                if (mRebootStatus)
				{
                    // Reboot and shutdown are both requested from the service; the shutdown path
                    // disposes the progress pipe first and keeps the service pipe open for the
                    // request.
                    var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.ShutDownSystem, message = @"/r /t 0"};
				    
                    mServicePipe.SendMessage(message);
					mAppLog.LogText(@"OnClosing: SendMessage=ShutDownSystem");
				}
				else if (mShutdownStatus)
				{
                    mProgressPipe.Dispose();

                    var message = new PipeServer.MessageStruct {id = PipeServer.MessageFlag.ShutDownSystem, message = @"/s /t 10"};
                    
                    mServicePipe.SendMessage(message);
					mAppLog.LogText(@"OnClosing: SendMessage=ShutDownSystem");
				}
				else
				{
					// MessageWindow.exe is started only on a first launch whose initial backup has
					// completed, in a normal interactive run, outside debugging; the flag then
					// records that it was shown.
					if (mFirstTimeLaunch 
                    && mBackupConfig.IsInitialBackupCompleted 
                    && !ArgsIsRestoreProcess 
                    && !ArgsIsCreateFlashDriveNow 
                    && !ArgsIsScheduledBackup 
                    && !mBackupConfig.ConfigWinPE 
                    && !mBackupConfig.ConfigCloningSoftware 
                    && !Logging.IsDebuggingActive)
					{
						var p = new Process { StartInfo = { FileName = @"MessageWindow.exe", WorkingDirectory = Logging.GetAppPath(false) } };
						p.Start();

                        mBackupConfig.HasMonitorWindowBeenShown = true;
                    }
                
					// Both pipes are released before the base OnClosed call, which receives the
					// CancelEventArgs.
					mProgressPipe.Dispose();
					mServicePipe.Dispose();

					if (e != null)
					{
						base.OnClosed(e);
					}
				}

                // Every path through this block ends here, including the reboot and shutdown
                // requests, so the process stops right after the final messages are sent.
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// The step tabs along the title bar of the AOS skin: the step at EndTabIndex becomes the
        /// current one, the steps from ActiveTabIndex up to it are shown as passed, and with
        /// noArrow the last step shows no arrow after it.
        /// </summary>
        public void ChangeAOSTabConfiguration(int ActiveTabIndex, int EndTabIndex, bool noArrow)
        {
            // Every child of stackAosTabs must be a TextBlock. For example, with 4 tabs,
            // ActiveTabIndex 1, EndTabIndex 2 and noArrow false, the texts read "1 >", "2 >", "3
            // >" and "4". Tab 3 is bold and highlighted, tab 2 uses control text, and tabs 1 and 4
            // are grey.
            stackAosTabs.Visibility = SkinSettingsAccess.IsAosUi ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < stackAosTabs.Children.Count; i++)
            {
                TextBlock tab = stackAosTabs.Children[i] as TextBlock;
                tab.Text = (i + 1).ToString() + ((noArrow && i == EndTabIndex) || i == stackAosTabs.Children.Count - 1 ? string.Empty : " >");
                tab.FontWeight = i == EndTabIndex ? FontWeights.Bold : FontWeights.Normal;
                tab.Background = i == EndTabIndex ? SystemColors.HighlightBrush : Brushes.Transparent;
                tab.Foreground = i == EndTabIndex ? SystemColors.HighlightTextBrush : (i >= Math.Min(ActiveTabIndex, EndTabIndex) && i < EndTabIndex ? SystemColors.ControlTextBrush : SystemColors.GrayTextBrush);
            }
        }
    }
}
