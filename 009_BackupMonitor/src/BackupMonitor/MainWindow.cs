/*
 * Drives a tray-resident backup status panel. The constructor reads command-line switches and then
 * handles several cases in turn: an expired trial, upgrade queue defaults, the first-run license
 * prompt, starting the BackupServer process, and an uninstall hand-off to the service pipe. It
 * then binds the tray icon and the status controls to a BackupInProgressMonitor, and relaunches
 * itself up to five times if the tray icon was not created. Clicking the tray icon slides the
 * window up from the bottom of the screen, and collapsing it slides it back down and hides it.
 * List selections are dispatched to command objects by index, and the stored index decides whether
 * the context menu is built as a job picker or a help menu. ToggleRansomwareProt sets OfflineDrive
 * and ShadowDevice, which OpenHandlesCompleted later reads to send the disk-offline request, so
 * the toggle must run first.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media;
using System.Reflection;
using System.Diagnostics;
using Hardcodet.Wpf.TaskbarNotification;
using System.Timers;
using System.Windows.Input;
using Shared;
using BackupUtilities;
using BackupOptions;
using System.IO.Pipes;
using System.Threading;
using System.Security.Principal;

namespace BackupMonitor {
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>

	public partial class MainWindow : Window {

		/// <summary>
		/// Instance is assigned before anything else, so static Inst is usable by the logging in
		/// the trial branch and by JobsClass. The trial and license branches exit before
		/// InitializeComponent, so they must not touch named controls.
		/// </summary>
		public MainWindow() {
			Instance = this;
			string sCommandLine = string.Empty;
			try {
				string[] CommandLineArgs = Environment.GetCommandLineArgs();
				// Start skips element 0, the executable path, and joins the rest with trailing
				// spaces. For example, "app.exe /STARTUP /SHOWMONITOR" gives "/STARTUP
				// /SHOWMONITOR ". All switch tests below are case-sensitive substring matches on
				// this string.
				int Start = 0;

				foreach (string Args in CommandLineArgs) {
					if (Start++ != 0) {
						sCommandLine = sCommandLine + Args + " ";
					}
				}

				// System.Timers.Timer raises Elapsed on a worker thread, which is why HideToolTip
				// marshals its UI change through the dispatcher. The interval is 5000 ms.
				mTooltipTimer.Interval = mToolTipDelay;
				mTooltipTimer.Elapsed += new System.Timers.ElapsedEventHandler(HideToolTip);

				mMonitorStartup = (sCommandLine.Contains("/STARTUP")) ? true : false;
				bool bUnInstall = sCommandLine.Contains("/UNINSTALL");

				// Check for expired trail
				if (SoftwareTrial.IsTrialExpired && !bUnInstall) {
					// Shows the trial-expired message process and exits with code 1. An /UNINSTALL
					// run skips this, so uninstall still works after the trial ends.
					BackupUtil.StartProcess(Logging.GetAppPath() + "\\MessageWindow.exe", "/TrialExpired", Logging.GetAppPath(), ProcessWindowStyle.Normal, 0);
					Inst.mMonitorLog.LogText("MainWindow: Expired trial message displayed");
					Environment.Exit(1);
					return;
				}

				bool bUpgrade = sCommandLine.Contains("/UPGRADE");

				if (bUpgrade) {
					// Only on /UPGRADE, and only when the stored "backupqueuelimit" reads "0": it
					// enables the read queue with the field defaults of 5 and 20.
					if (BackupConfig.Instance.ReadConfigSetting(Logging.GetSoftwareSettingsPath(), "backupqueuelimit") == "0") {
						BackupConfig.Instance.ConfigBackupReadQueueEnabled = true;
						BackupConfig.Instance.ConfigBackupReadQueueLimit = mQueueSize;
						BackupConfig.Instance.ConfigBackupReadQueueBufSize = mQueueBuffSize;
					}
				}

				// Set the current directory
				Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

				// Named elements such as gridMain and menuRestoreData exist only after
				// InitializeComponent, so every control access comes after this call.
				InitializeComponent();
				Height = mWinHeight;
				gridMain.Height = mWinHeight;

				mBackupMonitor = new BackupInProgressMonitor();
				// The monitor invokes this callback to recolor the status text when the status
				// changes.
				mBackupMonitor.mMainStatusCallback = UpdateStatusFontColor;

				menuRestoreData.Visibility = BackupConfig.Instance.ConfigSurvivalSoftware ? Visibility.Collapsed : Visibility.Visible;

				if (!bUpgrade && !bUnInstall && BackupConfig.Instance.IsInstallationJustStarted && !BackupConfig.Instance.ConfigFlashInstallerSoftware) {
					// On a just-started installation this opens the license agreement and exits.
					// Upgrade, uninstall and flash-installer runs skip it.
					BackupUtil.StartProcess(Logging.GetAppPath() + "\\LicenseAgreement.exe", "", Logging.GetAppPath(), ProcessWindowStyle.Normal, 0);
					Environment.Exit(1);
					return;
				}

				// Stating the BackupServer process if needed
				if (!BackupUtil.IsProcessRunning("BackupServer")) {
					// The server is launched hidden only when no process named BackupServer is
					// found, so repeated monitor starts do not start a second one.
					BackupUtil.StartProcess(Logging.GetAppPath() + "\\BackupServer.exe", "/UNINSTALL", Logging.GetAppPath(), ProcessWindowStyle.Hidden, 4000);
				}

				if (bUnInstall) {
					// Uninstall path: it opens and connects the service pipe, calls
					// UpdateAntivirusExclusions with false, and sends CloseDownService carrying
					// the assembly's product name. It then waits one second and shuts down and
					// kills this process, so none of the tray setup below runs.
					BackupInProgressMonitor.mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.Monitor);
					BackupUtil.UpdateAntivirusExclusions(false);

					if (!BackupInProgressMonitor.mServicePipe.Connected)
						BackupInProgressMonitor.mServicePipe.Connect();

					var msg = new PipeServer.MessageStruct {
						id = PipeServer.MessageFlag.CloseDownService,
						message = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product
					};
					BackupInProgressMonitor.mServicePipe?.SendMessage(msg);
					Thread.Sleep(1000);	// wait for service process to complete

					System.Windows.Application.Current.Shutdown();
					Process.GetCurrentProcess().Kill();
					return;
				}

				// Check if tray has been created already
				try {
					// Retrieves the tray icon declared as the "StatusIcon" resource. A failure is
					// only logged here.
					mTaskBar = (TaskbarIcon)FindResource("StatusIcon");
				}
				catch (Exception ex) {
					mMonitorLog.LogError("MainWindow: FindResource exception=" + ex.Message);
				};

				// Bindings and monitoring start only when the icon exists. In secure-boot mode the
				// monitoring thread is not started; a balloon tip and the /SecureBoot message
				// window are shown instead.
				if (mTaskBar.IsTaskbarIconCreated) {
					mBackupMonitor.mTaskBar = mTaskBar;
					mTaskBar.DataContext = mBackupMonitor;
					imgStatus.DataContext = mBackupMonitor;
					tbStatus.DataContext = mBackupMonitor;
					lvItems.DataContext = mBackupMonitor;

					if (!BackupConfig.Instance.ConfigSecureBootSoftware) {
						mBackupMonitor.BackupInProgressThreadStart();
					}
					else {
						mTaskBar.ShowBalloonTip(SkinSettingsAccess.ProductName, "Your system has started from your\r\nsecure drive!", BalloonIcon.Info);
						var p = new Process {
							StartInfo = {
								FileName = Logging.GetAppPath() + "\\MessageWindow.exe",
								Arguments = "/SecureBoot"
							}
						};
						p.Start();
					}

					// The reset is queued at ContextIdle, so it runs after the pending
					// higher-priority startup work. This clears the counter that the relaunch loop
					// below uses.
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() => {
						BackupConfig.Instance.ConfigMonitorRestartCounter = 0;
					}));
				}

				// /SHOWMONITOR opens the panel. /SHOWREPORTS opens the reports view without the
				// slide-in animation.
				if (sCommandLine.IndexOf("/SHOWMONITOR") != -1) {
					Instance.ShowBackupReports(false);
				}
				else if (sCommandLine.IndexOf("/SHOWREPORTS") != -1) {
					Instance.ShowBackupReports(true);
				}

			}
			catch (Exception e) {
				// Any exception during startup is logged and ends the process.
				mMonitorLog.LogError("MainWindow constructor: Exception error=" + e.Message);
				Process.GetCurrentProcess().Kill();
			}

			// Self-restart guard. Each failed icon creation increments the persisted counter, and
			// only counts 1 to 5 sleep two seconds and relaunch with the same arguments. For
			// example, a counter of 5 becomes 6, so no relaunch happens and the app only shuts
			// down. The counter returns to 0 only through the idle reset above.
			if (!mTaskBar.IsTaskbarIconCreated) {
				BackupConfig.Instance.ConfigMonitorRestartCounter += 1;

				if (BackupConfig.Instance.ConfigMonitorRestartCounter <= 5) {
					Thread.Sleep(2000);
					System.Diagnostics.Process.Start(Application.ResourceAssembly.Location, sCommandLine);
				}

				Application.Current.Shutdown();
			}

			// Don't allow context menu options if No backup job is set
			lvItems.ContextMenu = (ContextMenu)FindResource("tbMenu");
			// With no jobs configured, the job-related menu entries are disabled. Four of them are
			// also dimmed to 0.6 opacity.
			if (mBackupMonitor.BackupStatus == BackupStatus.NoJobs) {
				menuLaunchScan.IsEnabled = false;
				menuToggleSafeMode.IsEnabled = false;
				menuStartBackup.IsEnabled = false;
				menuEditBackup.IsEnabled = false;
				menuBackupOptions.IsEnabled = false;
				menuRestoreData.IsEnabled = false;

				menuStartBackup.Opacity = 0.6;
				menuEditBackup.Opacity = 0.6;
				menuBackupOptions.Opacity = 0.6;
				menuRestoreData.Opacity = 0.6;
			}
		}

		private void UpdateStatusFontColor(SolidColorBrush color) {
			tbStatus.Foreground = color;
		}
		/// <summary>
		/// Report mode passes -1 as the sender, which TrayIcon_Click treats as "do not animate into
		/// view". Setting SelectedIndex to 5 then runs BackupResultsCommand through
		/// lvItems_SelectionChanged, which resets the selection to -1.
		/// </summary>
		public void ShowBackupReports(bool reportMode) {
			TrayIcon_Click((reportMode) ? -1 : 0, null);
			if (reportMode) {
				lvItems.SelectedIndex = 5;
			}
		}
		private void TrayIcon_Click(Object sender, RoutedEventArgs e) {
			this.Activate();
			// An mWinTop of 0 means bottom-aligned: for example, a work-area height of 1040 minus
			// 495 gives a top of 545. Any other value is used as the top directly.
			double hPos = (mWinTop == 0) ? SystemParameters.WorkArea.Height - mWinHeight : mWinTop;

			// In secure-boot mode only the message window is launched and the panel is not
			// animated in, but the position lines below still run.
			if (BackupConfig.Instance.ConfigSecureBootSoftware) {
				var p = new Process {
					StartInfo = {
						FileName = Logging.GetAppPath() + "\\MessageWindow.exe",
						Arguments = "/SecureBoot"
					}
				};
				p.Start();
			}
			else {
				if (this.Visibility == Visibility.Hidden) {
					// Any sender that is not the int -1 triggers the slide-in. Top animates from
					// the primary screen height to hPos over two seconds with an exponential
					// ease-in-out, exponent 16. The tray tooltip is hidden while the panel is
					// open.
					if (!(sender.GetType() == typeof(int) && (int)sender == -1)) {
						this.Opacity = 0;
						Show();
						mTaskBar.TrayToolTip.Visibility = Visibility.Hidden;
				
						DoubleAnimation verticalAnimation = new DoubleAnimation(SystemParameters.PrimaryScreenHeight, hPos, TimeSpan.FromSeconds(2));
				
						ExponentialEase easing = new ExponentialEase();
						easing.EasingMode = EasingMode.EaseInOut;
						easing.Exponent = 16;
						verticalAnimation.EasingFunction = easing;
				
						BeginAnimation(Window.TopProperty, verticalAnimation);
						this.Opacity = 1;
					}
				}
			}

			// Right-aligns the window against the work area and marks the menu as open.
			Left = SystemParameters.WorkArea.Width - Width;
			Top = hPos;
			mMenuOpen = true;
		}

		private void btnClose_Click(object sender, RoutedEventArgs e) {
			// Shutdown is followed by Kill, so the process ends at once.
			System.Windows.Application.Current.Shutdown();
			Process.GetCurrentProcess().Kill();
		}

		private void btnCollapse_Click(object sender, RoutedEventArgs e) {
			// Reverses the slide-in: Top animates down to the screen height, and Hide runs only
			// when the animation completes. The tray tooltip is made Visible again, which
			// TaskbarIcon_TrayToolTipOpen requires before it can show.
			mMenuOpen = false;
			mTaskBar.TrayToolTip.Visibility = Visibility.Visible;
			DoubleAnimation verticalAnimation = new DoubleAnimation(Top, SystemParameters.PrimaryScreenHeight, new Duration(TimeSpan.FromSeconds(2)));
			ExponentialEase easing = new ExponentialEase();

			easing.EasingMode = EasingMode.EaseInOut;
			easing.Exponent = 16;
			verticalAnimation.EasingFunction = easing;
			verticalAnimation.Completed += new EventHandler(StoryHide_Completed);
			BeginAnimation(Window.TopProperty, verticalAnimation);
		}

		private void StoryHide_Completed(object sender, EventArgs e) {
			Hide();
		}

		private void lvItems_LeftButtonUp(object sender, MouseEventArgs e) {
			// Marking the event handled stops it routing further up from the list.
			e.Handled = true;
		}

		/// <summary>
		/// Maps list positions to actions: 0 scan, 1 safe mode, 2 start backup, 3 jobs, 4 VHD
		/// manager, 5 results, 6 options, 7 help. selectedIndex is kept so OnContextMenuOpening
		/// knows which menu to build. Resetting SelectedIndex to -1 at the end re-raises this
		/// event; the guard ignores it, and the same item can then be chosen again.
		/// </summary>
		private void lvItems_SelectionChanged(object sender, RoutedEventArgs e) {
			if (lvItems.SelectedIndex != -1) {
				selectedIndex = lvItems.SelectedIndex;
				switch (selectedIndex) {
					case 0:
						new Commands.LaunchScanCommand().Execute(null);
						break;
					case 1:
						new Commands.ToggleSafeModeCommand().Execute(null);
						break;
					case 2:
						// Start backup: with two or more jobs the picker menu opens after pending
						// work. With one job that job runs directly. With none, survival software
						// launches with Guid.Empty and otherwise the jobs editor opens. While
						// booting from the backup drive, restore runs instead.
						if (!mBackupMonitor.BootingBackupDrive) {
							var jobs = new JobsClass();

							if (jobs.mBackupJobs.Count > 1) {
								Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() => {
									lvItems.ContextMenu.IsOpen = true;
								}));
							}
							else if (jobs.mBackupJobs.Count == 1 && jobs.mBackupJobs[0] != null) {
								new Commands.LaunchBackupCommand().Execute(jobs.mBackupJobs[0].setGuid);
							}
							else if (BackupConfig.Instance.ConfigSurvivalSoftware) {
								new Commands.LaunchBackupCommand().Execute(Guid.Empty);
							}
							else {
								this.Cursor = Cursors.Wait;
								new Commands.ViewJobsCommand().Execute(null);
								Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(() => {
									Thread.Sleep(1800);
									this.Cursor = null;
								}));
							}
						}
						else {
							new Commands.RestoreCommand().Execute(null);
						}
						break;
					case 3:
						this.Cursor = Cursors.Wait;
						new Commands.ViewJobsCommand().Execute(null);
						// The wait cursor is cleared only after an idle-priority callback that
						// sleeps 1.8 seconds on the UI thread.
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(() => {
							Thread.Sleep(1800);
							this.Cursor = null;
						}));
						break;

					case 4:
						this.Cursor = Cursors.Wait;
						new Commands.ViewVhdManagerCommand().Execute(null);
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(() => {
							Thread.Sleep(1800);
							this.Cursor = null;
						}));
						break;

					case 5:
						new Commands.BackupResultsCommand().Execute(null);
						break;
	
					case 6:
						OptsControl.Initialize();
						OptsControl.Visibility = Visibility.Visible;
						break;
					case 7:
						// Opened after pending work, with selectedIndex at 7, so
						// OnContextMenuOpening builds the help entries rather than jobs.
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() => {
							lvItems.ContextMenu.IsOpen = true;
						}));

						break;
				}

				lvItems.SelectedIndex = -1;
			}
		}

		/// <summary>
		/// Snapshot of the configured jobs. Each construction rereads them from BackupConfig. If
		/// reading throws, the error is logged and the collection keeps whatever was added before
		/// the failure.
		/// </summary>
		public class JobsClass {
			private static BackupConfig mBackupConfig = BackupConfig.Instance;
			public ObservableCollection<BackupConfig.JobData> mBackupJobs = new ObservableCollection<BackupConfig.JobData>();

			public JobsClass() {
				try {
					mBackupConfig.ReadBackupJobs(false);
					foreach (BackupConfig.JobData jobData in mBackupConfig.GetBackupJobs()) {
						mBackupJobs.Add(jobData);
					}
				}
				catch (Exception e) {
					Inst.mMonitorLog.LogError("JobsClass constructor: Exception error=" + e.Message);
				}
			}
		};

		private void OnListViewItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
			// Right-click preview events on list items are marked handled, so right-clicking
			// neither selects an item nor opens the context menu. The menu opens only when code
			// sets IsOpen.
			e.Handled = true;
		}

		private void OnListViewItemPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e) {
			e.Handled = true;
		}

		/// <summary>
		/// Static so the static HideToolTip and GetTaskBarAccess can reach the icon that the
		/// constructor assigns.
		/// </summary>
		public static TaskbarIcon mTaskBar = null;

		public static TaskbarIcon GetTaskBarAccess() {
			return mTaskBar;
		}

		private void OnContextMenuOpening(object sender, RoutedEventArgs e) {
			try {
				// The items are rebuilt from scratch on every opening, so job changes made since
				// the last opening appear.
				lvItems.ContextMenu.Items.Clear();

				TextBlock HeaderTitle = FindVisualChild<TextBlock>(lvItems.ContextMenu, "tbHeaderTitle");
				// The header TextBlock lives in the menu's visual tree and is found by its name,
				// tbHeaderTitle.
				HeaderTitle.Text = (selectedIndex == 7) ? "Select a Help Option" : "Select a Backup Job";

				// Help mode builds Online Help (type 1), optional Check for Updates (type 5),
				// Antivirus Info (type 2), Contact Us (type 4) and About (type 3). It then returns
				// before the job list is built.
				if (selectedIndex == 7) {
					// Add Online Help
					MenuItem helpOnline = new MenuItem();
					TextBlock banMenuHelp = new TextBlock();
					banMenuHelp.Text = "Online Help";
					banMenuHelp.TextTrimming = TextTrimming.CharacterEllipsis;
					banMenuHelp.FontSize = 16;
					banMenuHelp.FontWeight = FontWeights.Bold;
					banMenuHelp.Height = 30;
					banMenuHelp.Margin = new Thickness(5, 8, 0, 0);
					banMenuHelp.HorizontalAlignment = HorizontalAlignment.Center;
					helpOnline.Header = banMenuHelp;
					helpOnline.Command = new Commands.HelpCommand() { type = 1 };
					helpOnline.Style = (Style)FindResource("MenuItemStyleSmall");
					string uriString = "pack://application:,,,/AppImages;component/Images/RestoreCloud.png";
					helpOnline.Icon = new Image() { Source = new BitmapImage(new Uri(uriString, UriKind.Absolute)), Margin = new Thickness(2, 0, 0, 0) };
					lvItems.ContextMenu.Items.Add(helpOnline);

					// Insert check for updates if not in the middle of a backup/restore/verify
					if ((mBackupMonitor.BackupStatus != BackupStatus.RestoreInProgress) &&
						(mBackupMonitor.BackupStatus != BackupStatus.VerifyInProgress) &&
						(mBackupMonitor.BackupStatus != BackupStatus.BackupInProgress) &&
						(mBackupMonitor.BackupStatus != BackupStatus.VHDManagerInProgress)) {
						MenuItem helpUpdates = new MenuItem();
						TextBlock hmenuUpdates = new TextBlock();
						hmenuUpdates.Text = "Check for Updates";
						hmenuUpdates.TextTrimming = TextTrimming.CharacterEllipsis;
						hmenuUpdates.FontSize = 16;
						hmenuUpdates.FontWeight = FontWeights.Bold;
						hmenuUpdates.Height = 30;
						hmenuUpdates.Margin = new Thickness(-4, 7, 0, 0);
						hmenuUpdates.HorizontalAlignment = HorizontalAlignment.Center;
						helpUpdates.Header = hmenuUpdates;
						helpUpdates.Command = new Commands.HelpCommand() { type = 5 };
						helpUpdates.Style = (Style)FindResource("MenuItemStyleSmall");
						uriString = "pack://application:,,,/AppImages;component/Images/BubbleInProgress.png";
						helpUpdates.Icon = new Image() { Source = new BitmapImage(new Uri(uriString, UriKind.Absolute)), Margin = new Thickness(-5, 0, 0, 0) };
						lvItems.ContextMenu.Items.Add(helpUpdates);
					}

					// Add Antivirus Info
					MenuItem helpAntiVirus = new MenuItem();
					TextBlock tmenuHelp = new TextBlock();
					tmenuHelp.Text = "Antivirus Info";
					tmenuHelp.TextTrimming = TextTrimming.CharacterEllipsis;
					tmenuHelp.FontSize = 16;
					tmenuHelp.FontWeight = FontWeights.Bold;
					tmenuHelp.Height = 30;
					tmenuHelp.Margin = new Thickness(3, 6, 0, 0);
					tmenuHelp.HorizontalAlignment = HorizontalAlignment.Center;
					helpAntiVirus.Header = tmenuHelp;
					helpAntiVirus.Command = new Commands.HelpCommand() { type = 2 };
					helpAntiVirus.Style = (Style)FindResource("MenuItemStyleSmall");
					uriString = "pack://application:,,,/AppImages;component/Images/Disable.png";
					helpAntiVirus.Icon = new Image() { Source = new BitmapImage(new Uri(uriString, UriKind.Absolute)) };
					lvItems.ContextMenu.Items.Add(helpAntiVirus);

					// Add Contact Us
					MenuItem helpMenu = new MenuItem();
					TextBlock sdmenuHelp = new TextBlock();
					sdmenuHelp.Text = "Contact Us";
					sdmenuHelp.TextTrimming = TextTrimming.CharacterEllipsis;
					sdmenuHelp.FontSize = 16;
					sdmenuHelp.FontWeight = FontWeights.Bold;
					sdmenuHelp.Height = 30;
					sdmenuHelp.Margin = new Thickness(6, 6, 0, 0);
					sdmenuHelp.HorizontalAlignment = HorizontalAlignment.Center;
					helpMenu.Header = sdmenuHelp;
					helpMenu.Command = new Commands.HelpCommand() { type = 4 };
					helpMenu.Style = (Style)FindResource("MenuItemStyleSmall");
					uriString = "pack://application:,,,/AppImages;component/Images/Help.png";
					helpMenu.Icon = new Image() { Source = new BitmapImage(new Uri(uriString, UriKind.Absolute)), Margin = new Thickness(3, 0, 0, 0) };
					lvItems.ContextMenu.Items.Add(helpMenu);

					// Add About
					MenuItem aboutMenu = new MenuItem();
					TextBlock omenuAbout = new TextBlock();
					omenuAbout.Text = "About";
					omenuAbout.TextTrimming = TextTrimming.CharacterEllipsis;
					omenuAbout.FontSize = 16;
					omenuAbout.FontWeight = FontWeights.Bold;
					omenuAbout.Height = 30;
					omenuAbout.Margin = new Thickness(0, 6, 0, 0);
					omenuAbout.HorizontalAlignment = HorizontalAlignment.Center;
					aboutMenu.Header = omenuAbout;
					aboutMenu.Command = new Commands.HelpCommand() { type = 3 };
					aboutMenu.Style = (Style)FindResource("MenuItemStyleSmall");
					uriString = "pack://application:,,,/AppImages;component/Images/LogoMain.png";
					aboutMenu.Icon = new Image() { Source = new BitmapImage(new Uri(uriString, UriKind.Absolute)), Margin = new Thickness(-2, 0, 0, 0) };
					lvItems.ContextMenu.Items.Add(aboutMenu);

					return;
				}

				JobsClass jobs = new JobsClass();
				// With no jobs the menu is left empty.
				if (jobs.mBackupJobs.Count == 0) {
					return;
				}

				double maxJobSize = 0;
				foreach (BackupConfig.JobData jobData in jobs.mBackupJobs) {
					MenuItem mItem = new MenuItem();
					// TextBlock be changed into any UI element you wish or even an image 
					TextBlock b = new TextBlock();
					b.Inlines.Add(new Run(jobData.JobName) {
						FontStyle = FontStyles.Italic,
					});

					b.Margin = new Thickness(0, 5, 0, 0);
					b.TextTrimming = TextTrimming.CharacterEllipsis;
					b.FontSize = 16;
					b.FontWeight = FontWeights.Bold;
					mItem.Header = b;
					// Each entry runs LaunchBackupCommand with that job's setGuid as its
					// parameter. The icon is the VHD image for VHD system backups, otherwise the
					// system or data image.
					mItem.Command = new Commands.LaunchBackupCommand();
					mItem.CommandParameter = jobData.setGuid;
					mItem.Style = (Style)FindResource("MenuItemStyleSmall");

					String uriString = string.Empty;
					if (jobData.Schedule.IsVhdSystemBackup) {
						uriString = "pack://application:,,,/AppImages;component/Images/MenuVhd.png";
					}
					else {
						uriString = jobData.Schedule.IsSystemBackup ? "pack://application:,,,/AppImages;component/Images/MenuSystem.png" : "pack://application:,,,/AppImages;component/Images/MenuData.png";
					}
					mItem.Icon = new Image() { Source = new BitmapImage(new Uri(uriString, UriKind.Absolute)), Margin = new Thickness(-2) };

					// Latch the longest text job name found to adjust the popup size
					FormattedText ft = new FormattedText(jobData.JobName, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(b.FontFamily, b.FontStyle, b.FontWeight, b.FontStretch), b.FontSize, Brushes.Black);
					// The menu width is the widest measured job name plus 200. For example, names
					// measuring 120 and 150 give a width of 350.
					maxJobSize = Math.Max(maxJobSize, ft.Width + 200);

					lvItems.ContextMenu.Items.Add(mItem);
				}

				lvItems.ContextMenu.Width = maxJobSize;
			}
			catch (Exception ex) {
				mMonitorLog.LogError("OnContextMenuOpening: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// This runs for both Checked and Unchecked. The panel stays disabled until
		/// OpenHandlesCompleted runs or an exception re-enables it after 4 s; with no ransomware
		/// job whose device is present it is re-enabled at once.
		/// </summary>
		public void ToggleRansomwareProt(object sender, RoutedEventArgs e) {
			try {
				// Without a service pipe the toggle does nothing, and the panel is not disabled.
				if (BackupInProgressMonitor.mServicePipe == null) {
					return;
				}

				var deviceList = new DeviceList(false, false, mMonitorLog);
				// "1" when checked and "0" otherwise. OpenHandlesCompleted later sends this value
				// after /L.
				OfflineDrive = (tsRansomwareProtection.IsChecked == true) ? "1" : "0";
				stackRansomware.IsEnabled = false;

				// pipe to server and exit if there is a wrtie lock on any drive letter of this target device. Otherwise, change the disk offline state on server
				foreach (BackupConfig.JobData jobData in BackupConfig.Instance.GetBackupJobs()) {

					// find first instance of this ransomware job
					if (jobData.Schedule.IsRansomwareProtection) {
						try {
							Thread.Sleep(500);
							ShadowDevice = deviceList[jobData.Schedule.IsVhdSystemBackup ? jobData.VhdHost : jobData.targetSigniture];
							if (ShadowDevice == null) {
								continue;
							}
							// Turning protection off skips the open-handle check and goes straight
							// to the offline request with /L 0.
							if (OfflineDrive == "0") {
								OpenHandlesCompleted(false, "");
								return;
							}
							bool isVhd = jobData.Schedule.IsVhdSystemBackup;
							string driveLetters = isVhd ? ShadowDevice.driveLetters.Replace(" ", "") : string.Empty;
							PipeServer.MessageStruct pMsg;

							// collect the drive letters of the target device to check
							if (!isVhd) {
								var partitions = new PartitionList(ShadowDevice.deviceSignature, mMonitorLog);
								foreach (PartitionList.DevicePartition partition in partitions.GetDevicePartitions()) {
									// For non-VHD targets, letters are collected from partitions
									// that are not maintenance partitions, have bit 0 of
									// gptAttributes clear, and carry a letter from A to Z. For
									// example, partitions E and F give "EF".
									if (!partition.isMaintenance && (partition.gptAttributes & 1) != 1 && partition.driveLetter >= 'A' && partition.driveLetter <= 'Z') {
										driveLetters += partition.driveLetter;
									}
								}
							}
							// Falls back to the device's own letters. If none are found even then,
							// the check is skipped and the disk state is changed directly.
							if (String.IsNullOrWhiteSpace(driveLetters)) {
								driveLetters = ShadowDevice.driveLetters;
							}
							if (String.IsNullOrWhiteSpace(driveLetters)) {
								OpenHandlesCompleted(false, "");
								return;
							}
							pMsg = new PipeServer.MessageStruct();
							pMsg.id = PipeServer.MessageFlag.ChkOpenHandlesMonitor;
							// Sends ChkOpenHandlesMonitor with a message such as "/D EF /P
							// MONITOR", then returns with the panel still disabled. An exception
							// for one job is logged and the loop moves on to the next.
							pMsg.message = "/D " + driveLetters + " /P MONITOR";
							BackupInProgressMonitor.mServicePipe.SendMessage(pMsg);
							mMonitorLog.LogText("ToggleRansomwareProt: SendMessage=CheckForOpenHandles -> " + pMsg.message);
							return;
						} catch (Exception ex) {
							Inst.mMonitorLog.LogError("ToggleRansomwareProt: Exception error=" + ex.Message);
						}
					}
				}
				// Reached only when no ransomware job produced a message or a direct offline call.
				stackRansomware.IsEnabled = true;
			}
			catch (Exception ex) { 
				mMonitorLog.LogError("ToggleRansomwareProt: Exception error=" + ex.Message);
				Thread.Sleep(4000);
				stackRansomware.IsEnabled = true;
			}
		}

		public void OpenHandlesCompleted(bool isOpenHandles, string output) {
			// When handles are open, the panel is re-enabled and a popup shows the open-handle
			// details. If the dialog returns false, the override cursor is cleared and no offline
			// request is sent.
			if (isOpenHandles) {
				string message = BackupUtil.GetOpenHandleMessage(output);
				stackRansomware.IsEnabled = true;
				var m = new PopupDialog(SkinSettingsAccess.ProductName, message, true);
				if (m.ShowDialog() == false) {
					Mouse.OverrideCursor = null;
					return;
				}
			}
			// Reads ShadowDevice and OfflineDrive as ToggleRansomwareProt left them. For example,
			// enabling protection sends "/L 1 /D " followed by the device signature.
			stackRansomware.IsEnabled = false;
			var pMsg = new PipeServer.MessageStruct();
			pMsg.id = PipeServer.MessageFlag.SetDiskOffline;
			pMsg.message = "/L " + OfflineDrive + " /D " + ShadowDevice.deviceSignature;
			BackupInProgressMonitor.mServicePipe.SendMessage(pMsg);
			Inst.mMonitorLog.LogText("OfflineClick: SendMessage=TargetStatus -> " + ShadowDevice?.alternateString);
		}

		private void TaskbarIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e) {
			// left mouse click
		}

		/// <summary>
		/// Shared with the static HideToolTip, so there is one timer for the process.
		/// </summary>
		private static System.Timers.Timer mTooltipTimer = new System.Timers.Timer();

		/// <summary>
		/// Queue defaults written to the config only during an /UPGRADE run.
		/// </summary>
		private int mQueueSize = 5;
		private int mQueueBuffSize = 20;
		private int mToolTipDelay = 5000;
		public Logging mMonitorLog = new Logging(Logging.LogFile.Monitor);
		public bool mMonitorStartup = false;
		public bool mMenuOpen = false;
		/// <summary>
		/// Used both as the window height and in computing the bottom-aligned top position.
		/// </summary>
		public int mWinHeight = 495;
		/// <summary>
		/// -1 until the first list selection. OnContextMenuOpening compares it with 7.
		/// </summary>
		private int selectedIndex = -1;
		/// <summary>
		/// 0 selects bottom alignment in TrayIcon_Click.
		/// </summary>
		public double mWinTop = 0;
		private string OfflineDrive = string.Empty;
		public BackupInProgressMonitor mBackupMonitor;


		private void TaskbarIcon_TrayToolTipOpen(object sender, RoutedEventArgs e) {
			// The tooltip is Hidden while the panel is open. Otherwise the timer starts and
			// collapses it after five seconds. HideToolTip sets Collapsed, not Hidden, so later
			// hovers still pass this test.
			if (mTaskBar.TrayToolTip.Visibility != Visibility.Hidden) {
				mTaskBar.TrayToolTip.Visibility = Visibility.Visible;
				mTooltipTimer.Enabled = true;
				mTooltipTimer.Start();
			}
		}

		/// <summary>
		/// Runs on the timer's worker thread. The visibility change is queued to the UI dispatcher
		/// at Render priority, and the timer is then disabled so it fires once per opening.
		/// </summary>
		public static void HideToolTip(Object myObject, EventArgs myEventArgs) {

			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new ThreadStart(() => {
				mTaskBar.TrayToolTip.Visibility = Visibility.Collapsed;
			}));

			mTooltipTimer.Enabled = false;
		}

		private void TaskbarIcon_TrayToolTipClose(object sender, RoutedEventArgs e) {
			// Stops a pending auto-hide once the tooltip closes.
			mTooltipTimer.Enabled = false;    // ToolTip user's control the tray tooltip window
		}

		/// <summary>
		/// Set in the constructor and read through Inst by JobsClass and the logging calls.
		/// </summary>
		private static MainWindow Instance = null;
		public static MainWindow Inst { get { return Instance; } }
		/// <summary>
		/// The target device chosen by ToggleRansomwareProt, later used by OpenHandlesCompleted.
		/// </summary>
		private DeviceList.BackupDevice ShadowDevice = null;

		/// <summary>
		/// Depth-first search through the visual tree. A match must be of type T and also a
		/// TextBlock with the given Name, so any other T is never returned and the result is null.
		/// Children are searched even when the parent has the right type but the wrong name.
		/// </summary>
		private T FindVisualChild<T>(Visual visual, string name) where T : Visual {
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++) {
				var child = (Visual)VisualTreeHelper.GetChild(visual, i);
				if (child != null) {
					var correctlyTyped = child as T;
					if (correctlyTyped != null) {
						if (child is TextBlock && ((TextBlock)child).Name == name) {
							return correctlyTyped;
						}
					}

					T descendent = FindVisualChild<T>(child, name);
					if (descendent != null)
						return descendent;
				}
			}
			return null;
		}
	}
}


#pragma warning restore 1591
