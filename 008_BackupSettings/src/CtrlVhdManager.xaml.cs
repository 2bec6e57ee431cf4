/*
 * A WPF page that lets the user choose a host folder and size for a system VHD backup, shows the
 * VHDs already known, and sends create, attach, detach and host-format requests to a service over
 * MainWindow.mServicePipe. The constructor shows a wait window and asks the service for the
 * exclude size. InitializeVhdPage then either asks the service to unlock a protected host or calls
 * LoadVhdList, which closes that window, fills the list under mLock and works out a recommended
 * size. btnBrowse_Click and VhdManagerNextHandler store the chosen path and size in the current
 * job and on mMainWin.mDevice. VhdManagerCreateVhd then sends the create request, and
 * VhdInitialized handles the result. The static fields mPleaseWait, mVhdPath, mLock and
 * mStatusTimer are shared by every instance of the page.
 */
using System;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Threading;
using System.Timers;
using System.Linq;
using System.Collections.Generic;

using Shared;
using Alphaleonis.Win32.Filesystem;
using WPFSpark;
using FolderBrowser;

using BackupUtilities;
using BackupSettings.Resources;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Dialogs;
using BackupSettings.Shared;
using PipeServerCS4 = BackupUtilities.PipeServer;

namespace BackupSettings
{
	public partial class CtrlVhdManager : UserControl
	{
		public static MainWindow mMainWin = System.Windows.Application.Current.MainWindow as MainWindow;
		/// <summary>
		/// Static mutex taken with WaitOne(0) in LoadVhdList, so only one caller at a time reloads
		/// the list and the others skip that block instead of waiting.
		/// </summary>
		public static Mutex mLock = new Mutex();
		private static BackupConfig mBackupConfig = BackupConfig.Instance;

		private string mCurrentCapacity = String.Empty;
		private string mDefaultCapacity = String.Empty;
		/// <summary>
		/// Static full VHD file path set by VhdManagerNextHandler and read by VhdManagerCreateVhd,
		/// so the next handler has to run before the create request is built.
		/// </summary>
		public static string mVhdPath = String.Empty;
		/// <summary>
		/// Recommended VHD size in whole GiB, set by DisplayVhdSize. It is at least
		/// MinVhdCapacityInGb.
		/// </summary>
		public ulong mSourceDataTotalInGb = 0;
		private ulong mSourceDataTotal = 0;

		public bool mIsDefaultVhdSize = true;
		private bool mVhdListLoaded = false;
		/// <summary>
		/// Holds available bytes on the host after a browse or list load, but DisplayVhdSize
		/// replaces it with the recommended size in bytes, so its meaning depends on which method
		/// ran last.
		/// </summary>
		public ulong mDeviceCapacity = 0;
		public bool mRescanVhdList = false;
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();
		/// <summary>
		/// Static timer, so KillTimer on any instance disposes it for all instances, and later
		/// calls find it null.
		/// </summary>
		private static System.Timers.Timer mStatusTimer = new System.Timers.Timer();
		public bool mNoUi = false;
		public bool mVhdWasDeleted = false;
		/// <summary>
		/// 15 GiB in bytes (15 × 1073741824). DisplayVhdSize uses it as the lower limit before it
		/// adds headroom.
		/// </summary>
		private ulong MinVhdCapacity = 16106127360;  // 15GB (GPT)
		private ulong MinVhdCapacityInGb = 15;
        private FolderBrowserDialog bvm = null;
        /// <summary>
        /// Static wait window, opened in the constructor or VhdManagerCreateVhd and closed in
        /// LoadVhdList or VhdInitialized.
        /// </summary>
        public static MessageWindow mPleaseWait = null;

		/// <summary>
		/// The noUI constructor skips InitializeComponent and immediately sends the create request,
		/// so mVhdPath and mMainWin.mDevice must already be set by an earlier
		/// VhdManagerNextHandler.
		/// </summary>
		public CtrlVhdManager(bool noUI)
		{
			VhdManagerCreateVhd();
		}

		public CtrlVhdManager()
		{
			if (OSVersionInfo.IsProVersion == false)
			{
				PopupDialog pd = new PopupDialog(SkinSettingsAccess.ProductName, "You can backup and restore to VHDs on" + Environment.NewLine +
																					"Windows Home versions." + Environment.NewLine + Environment.NewLine +
																					"You can only boot from VHDs with Windows" + Environment.NewLine +
																					"Professional and Enterprise versions.", false);
				pd.ShowDialog();
			}
			
			mRescanVhdList = false;
			InitializeComponent();

			// Load-VHD-manager mode preselects the first device and shows only Next. Job-GUID mode
			// disables both navigation buttons. Creating a new job disables Next until a host is
			// chosen.
			if (MainWindow.ArgsIsLoadVhdManager)
			{
				mMainWin.mDevice = mMainWin.devices._devices[0];
				mMainWin.btnBack.Visibility = Visibility.Hidden;
				mMainWin.btnNext.Visibility = Visibility.Visible;
			}
			else if (MainWindow.ArgsIsJobGuid)
			{
				mMainWin.btnBack.IsEnabled = false;
				mMainWin.btnNext.IsEnabled = false;
			}
			else if (true != CtrlBackupJobList.mEdit)
			{
				mMainWin.btnNext.IsEnabled = false;
			}

			// The wait cursor and the adorner added below stay in place until LoadVhdList clears
			// the cursor and removes the adorner.
			Mouse.OverrideCursor = Cursors.Wait;

			outVhdManagerCaption.DataContext = mFlashingTextBinding;
			mMainWin.FormatText(ref outVhdManagerCaption, MainWindow.UiType.MainCaption);
			if (SkinSettingsAccess.IsPelbedorUi) outVhdManagerCaption.FontSize = 26;
			chkSize.IsChecked = true;
			mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
			AdornerLayer aldLayer = AdornerLayer.GetAdornerLayer(mMainWin.MainDock);
			aldLayer.Add(mMainWin.mAdroner);


			//-----------------------------------------
			// This was here to avoid a problem where
			// the vhdManagerPage would hang on windows update.
			//-----------------------------------------
			System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new ThreadStart(delegate()
			{
				mPleaseWait = new MessageWindow(AppStrings.App_Calculating);
				mPleaseWait.Owner = mMainWin;
				mPleaseWait.Show();

				// The service replies to this GetExcludeSize request for the source, and the reply
				// is expected to lead into InitializeVhdPage and LoadVhdList, which close the wait
				// window shown above.
				PipeServerCS4.MessageStruct ms = new PipeServerCS4.MessageStruct();
				ms.id = PipeServerCS4.MessageFlag.GetExcludeSize;
				ms.message = "/SRC";
				MainWindow.mServicePipe.SendMessage(ms);
				return;
			}));
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			tbxVhdPath.Focus();
		}

		/// <summary>
		/// Prepares the page each time it is shown. Device lookup and list loading happen only on
		/// the first call, guarded by mVhdListLoaded. Title, grid layout, path text and the
		/// done-button mode are refreshed on every call.
		/// </summary>
		public void InitializeVhdPage()
		{
			Devices vhdHost = null;

			if (!mVhdListLoaded)
			{
				mVhdListLoaded = true;
				new DeviceList(false, false, MainWindow.mAppLog);
				var devLookupLoad = new DeviceRepository(MainWindow.mAppLog);
				try
				{
					devLookupLoad.mDeviceSigLookup.TryGetValue(MainWindow.mJobs.mCurrentJob.VhdHost, out vhdHost);
					// A protected host must be unlocked first. Instead of loading the list now,
					// the service is sent StopVolumeMonitoring with /UNLOCK for this job's GUID.
					if ((MainWindow.mJobs.mCurrentJob.VhdHost != String.Empty) && (vhdHost?.IsDeviceProtected == true))
					{
						PipeServerCS4.MessageStruct sm = new PipeServerCS4.MessageStruct();
						sm.id = PipeServerCS4.MessageFlag.StopVolumeMonitoring;
						sm.message = "/GUID " + MainWindow.mJobs.mCurrentJob.JobId.ToString() + " /UNLOCK";
						MainWindow.mServicePipe.SendMessage(sm);
						MainWindow.mAppLog.LogText("InitializeVhdPage: SendMessage=UpdateVhdStatus");
					}
					else
					{
						//----------------------------------------
						// load list of backups on first hit
						//----------------------------------------
						LoadVhdList();
					}
				}
				catch (Exception ex)
				{
					MainWindow.mAppLog.LogError("InitializeVhdPage: VHD Host Exception=" + ex.Message);
				}
			}

			// If in Edit Mode, change default title accordingly
			mFlashingTextBinding.FlashingText = ((true == CtrlBackupJobList.mEdit | MainWindow.ArgsIsLoadVhdManager) ? AppStrings.Vhd_EditTitle : AppStrings.Vhd_BrowseDesc);
			MainWindow.GetHelpMessage(MainWindow.HelpStatePages.VhdManagerPage);
			var editOrInstall = MainWindow.ArgsIsLoadVhdManager;

			// In load-VHD-manager mode the list border spans rows 1–7; otherwise it sits in rows
			// 6–7.
			Grid.SetRow(bdrVhdList, editOrInstall ? 1 : 6);
			Grid.SetRowSpan(bdrVhdList, editOrInstall ? 7 : 2);

			dockVhdPath.DataContext = editOrInstall;

			if (CtrlBackupJobList.mEdit || MainWindow.ArgsIsLoadVhdManager)
			{
				try
				{
					if (MainWindow.mJobs.mCurrentJob == null)
					{
						MainWindow.mJobs.mCurrentJob = BackupJobRepository.Instance.mJobs[MainWindow.mJobs.mSystemVhdJobIndex];
					}
					// If host not present, then we can't edit the VHD path
					if (vhdHost == null)
					{
						mMainWin.btnNext.IsEnabled = false;
						tbxVhdPath.Text = "";
					}
					else
					{
						// Rebuilds the host folder as drive letter, colon, and the job's VhdPath
						// with exactly one leading backslash. GetVhdName then appends a new
						// time-stamped file name to it.
						var vhdPath = DeviceRepository.mDriveLetterLookup[MainWindow.mJobs.mCurrentJob.VhdVolume] + ":";
						vhdPath += (MainWindow.mJobs.mCurrentJob.VhdPath.StartsWith(@"\") ? MainWindow.mJobs.mCurrentJob.VhdPath : @"\" + MainWindow.mJobs.mCurrentJob.VhdPath);
						tbxVhdPath.Text = GetVhdName(vhdPath);
					}
				}
				catch (Exception ex)
				{
					MainWindow.mAppLog.LogError("InitializeVhdPage: Exception error=" + ex.Message);
				}
			}

			if (MainWindow.ArgsIsLoadVhdManager)
			{
				// 1 selects the done-button mode for load-VHD-manager runs, 0 for every other run.
				MainWindowBindingSettings.Instance.IsDoneButton = 1;
			}
			else
			{
				MainWindowBindingSettings.Instance.IsDoneButton = 0;
			}
		}

		/// <summary>
		/// Returns true only when a live timer was closed and nulled. Once the static field is
		/// null, every later call returns false.
		/// </summary>
		public bool KillTimer()
		{
			try
			{
				if (mStatusTimer != null)
				{
					mStatusTimer.Close();
					mStatusTimer.Dispose();
					mStatusTimer = null;
					return true;
				}
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("KillTimer: Exception=" + e.Message);
			}
			return false;
		}

		/// <summary>
		/// Works out the recommended VHD size from the source data total and shows it, capped to
		/// what fits on the host drive. Any exception is logged and the fields keep their previous
		/// values.
		/// </summary>
		public void DisplayVhdSize()
		{
			try
			{
				string output = (mNoUi == true ? "0" : tbSize.Text);

				if (tbxVhdPath.Text != String.Empty)
				{
					// The first three characters of the path give the drive root, such as "E:\".
					// Space already held by known VHDs counts as reclaimable.
					DriveInfo di = new DriveInfo(tbxVhdPath.Text.Substring(0, 3));
					mDeviceCapacity = (ulong)di.AvailableFreeSpace;
					mDeviceCapacity += VhdRepository.Instance.AllVhdCapacity;
				}

                var pList = new PartitionList(mMainWin.devices.mSourceDevicePtr.DeviceSignature, MainWindow.mAppLog);
                mSourceDataTotal = ScanningForDataExclusion.Inst.GetSourceDataTotal(pList);

                // filesize never smaller than 15GB, but at least size total + 5GB
                if (mSourceDataTotal > MinVhdCapacity)
				{
					// Adds 5 GiB headroom, plus 1 GiB above 250 and another above 500. For
					// example, 100 GiB of data gives 105, 300 GiB gives 306 and 600 GiB gives 607.
					// Data of 15 GiB or less gives 15.
					mSourceDataTotalInGb = (mSourceDataTotal / (1024 * 1024 * 1024)) + 5;
					if (mSourceDataTotalInGb > 250)
					{
						++mSourceDataTotalInGb;
					}
					if (mSourceDataTotalInGb > 500)
					{
						++mSourceDataTotalInGb;
					}
				}
				else
				{
					mSourceDataTotalInGb = MinVhdCapacityInGb;
				}

                output = mSourceDataTotalInGb.ToString();
                var recommendedSize = output;

                // display up to available capacity (to fit on disk)
                if (mSourceDataTotalInGb > (mDeviceCapacity / (1024 * 1024 * 1024)))
				{
					output = (mDeviceCapacity / (1024 * 1024 * 1024)).ToString();
				}

				mCurrentCapacity = output;
				mDefaultCapacity = mCurrentCapacity;
				// From here on mDeviceCapacity holds the recommended size in bytes, not free
				// space. chkSize_Checked and btnBrowse_Click compare against this value.
				mDeviceCapacity = (mSourceDataTotalInGb * 1024 * 1024 * 1024);

				if (!mNoUi)
				{
					tbSize.Text = output;
					// The caption's "@" placeholder is replaced with the uncapped recommended
					// size.
					tbGB.Text = AppStrings.Vhd_SetCapacityRec.Replace("@", recommendedSize);
				}
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("DisplayVhdSize: Exception=" + e.Message);
			}
			return;
		}

		/// <summary>
		/// Rescans devices, restores the path for an existing VHD system job, closes the wait
		/// window, reloads the VHD list and sizes the page. Scheduled runs can end here by closing
		/// the app, or go straight on to the formatter.
		/// </summary>
		public void LoadVhdList()
		{
			try
			{
                new DeviceList(true, false, MainWindow.mAppLog);
                mMainWin.devices = new DeviceRepository(MainWindow.mAppLog);
				Devices vhdDevice = null;

				// A scheduled run cannot continue without its host, so a missing or disconnected
				// host writes an error report for the job and closes the application.
				if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup &&
					MainWindow.mJobs.mCurrentJob.VhdHost != String.Empty)
				{
					vhdDevice = mMainWin.devices.mDeviceSigLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.VhdHost) ? mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost] : null;
					if (MainWindow.ArgsIsScheduledBackup)
					{
						if (vhdDevice == null || vhdDevice.IsDeviceConnected == false)
						{
							MainWindow.mAppLog.LogText("CtrlVhdManager: VHD Host not connected");
							BackupUtil.CreateErrorReport(ErrorCodes.BackupJob_VhdHostInvalid, MainWindow.mJobs.mCurrentJob.JobId, false, true, MainWindow.mAppLog);
							mMainWin.CloseApp();
							return;
						}
					}
				}

				if (vhdDevice != null)
				{
					try
					{
						if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup && DeviceRepository.mDriveLetterLookup.ContainsKey(MainWindow.mJobs.mCurrentJob.VhdVolume))
						{
							var path = (MainWindow.mJobs.mCurrentJob.VhdPath.StartsWith(@"\") ? "" : @"\");

							tbxVhdPath.Text = GetVhdName(DeviceRepository.mDriveLetterLookup[MainWindow.mJobs.mCurrentJob.VhdVolume] + ":" + path + MainWindow.mJobs.mCurrentJob.VhdPath);
							DriveInfo di = new DriveInfo(tbxVhdPath.Text.Substring(0, 3));
							// Usable space is free space minus 2 GiB, floored at zero. For
							// example, 1.5 GiB free gives 0.
							mDeviceCapacity = (ulong)Math.Max(0L, (long)di.AvailableFreeSpace - 2147483648);   // subtract 2GB
							mMainWin.btnNext.IsEnabled = true;
						}
					}
					catch (Exception ex)
					{
						MainWindow.mAppLog.LogText("CtrlVhdManager: VHD Host path exception=" + ex.Message);
						if (MainWindow.ArgsIsScheduledBackup)
						{
							BackupUtil.CreateErrorReport(ErrorCodes.BackupJob_VhdHostInvalid, MainWindow.mJobs.mCurrentJob.JobId, false, true, MainWindow.mAppLog);
							mMainWin.CloseApp();
							return;
						}
					}
				}

				// The adorner and wait window come from the constructor. When mPleaseWait is null
				// there is nothing to undo.
				if (mPleaseWait != null)
				{
					AdornerLayer aldLayer = AdornerLayer.GetAdornerLayer(mMainWin.MainDock);
					aldLayer.Remove(mMainWin.mAdroner);
					mPleaseWait.Close();
				}

				Mouse.OverrideCursor = null;
				KillTimer();

				// Unsetting the DataContext before LoadVhds forces the list view to rebind to the
				// refreshed collection.
				if (mLock.WaitOne(0))
				{
					// Must reset the filter mechanism to make it see the correct items
					lvVhdView.DataContext = null;
                    VhdRepository.Instance.LoadVhds();
                    lvVhdView.DataContext = VhdRepository.Instance._vhds;
					if (MainWindow.ArgsIsScheduledBackup == false)
					{
						DisplayVhdSize();
					}

					ExtGrid.IsEnabled = true;
					lvVhdView.Focus();
					btnAttach.IsEnabled = false;
					btnDetach.IsEnabled = false;
					tbVhdHeader.Text = AppStrings.Vhd_ListCaption;
                    tbNoVhds.Visibility = VhdRepository.Instance._vhds.Count == 0 ? Visibility.Visible : Visibility.Hidden;

					bdrVhdList.Visibility = Visibility.Hidden;
					imgVhd.Visibility = Visibility.Visible;
					tbCaption.Visibility = Visibility.Visible;
					row0.Height = new GridLength(220);
					row2.Height = new GridLength(36);

					if (tbxVhdPath.Text.Length > 0)
					{
						stackVhdCapacity.IsEnabled = true;
						stackVhdCapacity.Opacity = 1;
					}
					mLock.ReleaseMutex();
				}

				// Unattended path: once a host path has enabled Next during a scheduled run, the
				// size is computed, the Next step runs and the formatter screen opens without user
				// input.
				if ((Boolean)mMainWin.btnNext.IsEnabled && MainWindow.ArgsIsScheduledBackup)
				{
					DisplayVhdSize();
					mMainWin.mVhdManagerPage.VhdManagerNextHandler();
					mMainWin.LaunchFormatterScreen();
				}
            }
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("LoadVhdList: Exception=" + e.Message);
			}
		}

		/// <summary>
		/// Validates and saves the chosen VHD location. In edit mode it only updates VhdSignature
		/// and returns to Launch Options. Otherwise it checks a custom size, fills mMainWin.mDevice
		/// as a VHD target and saves the job.
		/// </summary>
		public void VhdManagerNextHandler()
		{
			try
			{
				try
				{
					// Rescans devices so the host lookup reflects what is connected right now.
					mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, true, false);
					if (MainWindow.mJobs.mCurrentJob.VhdSignature == null ||
						MainWindow.mJobs.mCurrentJob.VhdHost == string.Empty ||
						!mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost].DeviceLetters.Contains(tbxVhdPath.Text[0].ToString()))
					{
						// The signature is the lookup key whose drive letter equals the path's
						// first character. If no letter matches, FirstOrDefault yields a default
						// pair whose Key is null.
						var drive = BackupSettings.DataAccess.DeviceRepository.mDriveLetterLookup.FirstOrDefault(s => tbxVhdPath.Text[0].Equals(s.Value));
						MainWindow.mJobs.mCurrentJob.VhdSignature = drive.Key;
					}
					else if (MainWindow.mJobs.mCurrentJob.VhdSignature != "0" && !mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdHost].IsDeviceConnected)
					{
						// When the saved host is not connected, ScheduleLauncher.exe is run with
						// /CONNECTDEVICE and awaited. An exit code of 0 ends the handler without
						// saving.
						var cdProcess = new System.Diagnostics.Process
						{
							StartInfo = 
							{
								FileName = "ScheduleLauncher.exe", 
								Arguments = "/CONNECTDEVICE " + MainWindow.mJobs.mCurrentJob.VhdHost,
								WorkingDirectory = System.Environment.CurrentDirectory,
								UseShellExecute = false
							}
						};
						cdProcess.Start();
						cdProcess.WaitForExit();
						if (cdProcess.ExitCode == 0) return;
					}
				}
				catch (Exception ee)
				{
					MainWindow.mAppLog.LogError("VhdManagerNextHandler: VHD target device checking exception=" + ee.Message);
				}

				if (CtrlBackupJobList.mEdit)
				{
					if (tbxVhdPath.Text != String.Empty)
					{
						try
						{
							var drive = BackupSettings.DataAccess.DeviceRepository.mDriveLetterLookup.FirstOrDefault(s => tbxVhdPath.Text[0].Equals(s.Value));
							if (drive.Key != null)
							{
								string tempStr = MainWindow.mJobs.mCurrentJob.VhdSignature;
								// The folder between the drive and the file name, with both
								// slashes kept. For example, "E:\Vhd\x.vhd" gives "\Vhd\", and
								// "E:\x.vhd" gives "\".
								var path = tbxVhdPath.Text.Length > 3 ? tbxVhdPath.Text.Substring(2, tbxVhdPath.Text.LastIndexOf('\\') - 1) : "";
								MainWindow.mJobs.mCurrentJob.VhdSignature = drive.Key + path;
								MainWindow.mJobs.mCurrentJob.FlushJobChanges();
								MainWindow.mAppLog.LogError("VhdManagerNextHandler: VHD host changed -> Old host=" + tempStr + " New host=" + drive.Key);
							}
						}
						catch (Exception ex)
						{
							MainWindow.mAppLog.LogError("VhdManagerNextHandler: Edit Exception=" + ex.Message);
						}
					}
					mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
					return;
				}

				// Size checks apply only when the size differs from the default captured in
				// DisplayVhdSize.
				mIsDefaultVhdSize = mDefaultCapacity == mCurrentCapacity ? true : false;
				mVhdPath = tbxVhdPath.Text;
				var driveInfo = new DriveInfo(mVhdPath[0] + ":");
				if (!mIsDefaultVhdSize)
				{
					// Compares whole GiB of free space with the requested GiB. For example, 50 GiB
					// free and 60 requested shows Vhd_TooBig and resets the size box to
					// mDeviceCapacity in GiB.
					if (driveInfo.AvailableFreeSpace / (1024 * 1024 * 1024) < Convert.ToInt64(mCurrentCapacity))
					{
						PopupDialog pd = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Vhd_TooBig, false);
						pd.ShowDialog();
						tbSize.Text = (mDeviceCapacity / (1024 * 1024 * 1024)).ToString();
						return;
					}
					else if (FolderBrowser.BrowserViewModel._MinCapacity > (Convert.ToUInt64(mCurrentCapacity) * 1024 * 1024 * 1024))
					{
						// _MinCapacity is in bytes and is shown in whole GiB.
						PopupDialog pd = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Vhd_MinCapacity.Replace("@", (FolderBrowser.BrowserViewModel._MinCapacity / 1024 / 1024 / 1024).ToString()), false);
						pd.ShowDialog();
						return;
					}
				}

				MainWindow.mJobs.mCurrentJob.JobName = AppStrings.JobName_SystemVhd;

				//  Setup mDevice
				ulong tempLong = Convert.ToUInt64(tbSize.Text) * 1024 * 1024 * 1024;
				// When no device is selected, the lookup entry with the fixed key "0x12345678" is
				// reused as the VHD target device.
				if (mMainWin.mDevice == null)
				{
					mMainWin.mDevice = mMainWin.devices.mDeviceSigLookup["0x12345678"];  // dummy device entry
				}

				// Capacity is stored in 512-byte sectors. For example, 105 GiB = 112742891520
				// bytes gives 220200960 sectors.
				mMainWin.mDevice.DeviceCapacity = tempLong / 512;
				mMainWin.mDevice.DeviceCapacityStr = tempLong.ToFileSize();
				mMainWin.mDevice.DeviceSignature = "0x12345678";
				mMainWin.mDevice.DeviceType = DeviceInterfaces.VerifyDevice;
				mMainWin.mDevice.DeviceInterface = "VHD";
				mMainWin.mDevice.ConnectionStatus = 1;
				mMainWin.mDevice.DeviceUsedSpace = (ulong)driveInfo.AvailableFreeSpace;

				if (mMainWin.mConfirmPage != null)
				{
					mMainWin.mConfirmPage.tbTab4Model.Text = mMainWin.mDevice.DeviceCapacityStr;
				}

				// This will not work with MBRs that have the 0x12345678
				MainWindow.mJobs.mCurrentJob.VhdSignature = BackupSettings.DataAccess.DeviceRepository.mPartitionLookup[mVhdPath[0]];

				// The host device key is the partition signature up to its last '-'. An absent key
				// throws here and ends the handler in the outer catch.
				var hostDevice = mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.VhdSignature.Remove(MainWindow.mJobs.mCurrentJob.VhdSignature.LastIndexOf('-'))];

				mMainWin.mDevice.DeviceModel = (hostDevice == null ? null : hostDevice.DeviceModel);
				mMainWin.mDevice.DeviceId = (hostDevice == null ? null : hostDevice.DeviceId);
				mMainWin.mDevice.DeviceLetters = (hostDevice == null ? null : hostDevice.DeviceLetters);
				mMainWin.mDevice.HostInterface = (hostDevice == null ? null : hostDevice.DeviceInterface);

				// Appends the folder part after the drive. For example, "E:\Vhd\x.vhd" adds
				// "\Vhd", while a file in the drive root adds nothing.
				var subPath = mVhdPath.Remove(mVhdPath.LastIndexOf('\\'));

				if (subPath.IndexOf('\\') != -1)
				{
					subPath = subPath.Substring(subPath.IndexOf('\\'));
					MainWindow.mJobs.mCurrentJob.VhdSignature += subPath;
				}

				mMainWin.mDevice.DeviceAutoLaunch = hostDevice.DeviceAutoLaunch ? true : false;

				if (MainWindow.mJobs.mCurrentJob != null && !MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
				{
					MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup = true;
				}

				// A changed size clears mCurrentDevice and becomes the new current capacity.
				if (mCurrentCapacity != tbSize.Text)
				{
					mCurrentCapacity = tbSize.Text;
					mMainWin.mCurrentDevice = String.Empty;
				}

				MainWindow.mJobs.mCurrentJob.FlushJobChanges();
				mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);  // go back to Launch Options page
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("VhdManagerNextHandler: Exception=" + e.Message);
			}
			return;
		}

		/// <summary>
		/// Stops volume watching, switches to the formatter tab, shows a wait window and sends
		/// CreateVhd. The service's reply is expected to lead to VhdInitialized, which closes the
		/// window.
		/// </summary>
		public void VhdManagerCreateVhd()
		{
			try
			{
				mMainWin.mFormatterPage.mUserChangesMade = false;  // reset this flag

				PipeServerCS4.MessageStruct sm = new PipeServerCS4.MessageStruct();
				sm.id = PipeServerCS4.MessageFlag.StopVolumeWatching;
				MainWindow.mServicePipe.SendMessage(sm);
				MainWindow.mAppLog.LogText("VhdManagerCreateVhd: SendMessage=StopDeviceWatching");

				mMainWin.TabItem5Formatter.IsSelected = true;

				mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
				AdornerLayer aldLayer = AdornerLayer.GetAdornerLayer(mMainWin.MainDock);
				aldLayer.Add(mMainWin.mAdroner);

				mPleaseWait = new MessageWindow(AppStrings.Vhd_Creating);
				mPleaseWait.Owner = mMainWin;
				mPleaseWait.Show();

				mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, true, false);
				PipeServerCS4.MessageStruct ms = new PipeServerCS4.MessageStruct();
				ms.id = PipeServerCS4.MessageFlag.CreateVhd;
				// /C carries the capacity in sectors as 16 hex digits; for example, 220200960
				// sectors becomes 000000000D200000. /R is the host partition signature, /X marks a
				// GPT source, /DEL purges old VHDs and /SCHED marks a scheduled run.
				ms.message = "/VHD" + " " +
							 "/C" + " " + mMainWin.mDevice.DeviceCapacity.ToString("X16") + " " +
							 "/P" + " \"" + mVhdPath + "\" " +
							 "/R" + " \"" + BackupSettings.DataAccess.DeviceRepository.mPartitionLookup[mVhdPath[0]] + "\"" +
							 (mMainWin.devices.mSourceDevicePtr.IsGptDevice ? " /X" : "") +
							 " /N \"Dummy Name\"" +
							 (MainWindow.mJobs.mCurrentJob.IsPurgeVhds ? " /DEL" : "") +
							 " /GUID " + MainWindow.mJobs.mCurrentJob.JobId.ToString() +
							 (MainWindow.ArgsIsScheduledBackup ? " /SCHED" : "");
 				MainWindow.mServicePipe.SendMessage(ms);
				MainWindow.mAppLog.LogText("VhdManagerCreateVhd: SendMessage=CreateVhd");
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("VhdManagerCreateVhd: Exception=" + e.Message);
			}
			return;
		}

		/// <summary>
		/// Closes the wait window from VhdManagerCreateVhd. On success it waits two seconds before
		/// starting the partition process; on error it returns to the job list at once.
		/// </summary>
		public void VhdInitialized(bool error)
		{
			mPleaseWait.Close();
			Thread.Sleep(error ? 0 : 2000);

			AdornerLayer aldLayer = AdornerLayer.GetAdornerLayer(mMainWin.MainDock);
			aldLayer.Remove(mMainWin.mAdroner);

			if (error == false)
			{
				mMainWin.LaunchServerPartitionProcess(true);
			}
			else
			{
				mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
			}
		}

		/// <summary>
		/// Turning auto-size off lets the user type a size, and the whole box is selected for
		/// replacement.
		/// </summary>
		private void chkSize_Unchecked(object sender, RoutedEventArgs e)
		{
			tbGB.IsEnabled = true;
			tbSize.IsReadOnly = false;
			tbSize.Focus();
			tbSize.SelectAll();
			return;
		}

		/// <summary>
		/// Turning auto-size back on shows the recommended GiB, or the capacity in GiB when that is
		/// smaller. The null check skips the work if the event fires before tbSize exists.
		/// </summary>
		private void chkSize_Checked(object sender, RoutedEventArgs e)
		{
			if (tbSize != null)
			{
				tbGB.IsEnabled = false;
				tbSize.IsReadOnly = true;
				if (mSourceDataTotalInGb > mDeviceCapacity / (1024 * 1024 * 1024))
				{
					tbSize.Text = (mDeviceCapacity / (1024 * 1024 * 1024)).ToString();
				}
				else
				{
					tbSize.Text = mSourceDataTotalInGb.ToString();
				}
			}
			return;
		}

		/// <summary>
		/// Callback target for the format request: re-enables the folder browser kept in bvm, so it
		/// needs a prior btnBrowse_Click.
		/// </summary>
		public void VhdHostFormatDone()
		{
			bvm.IsEnabled = true;
			Mouse.OverrideCursor = null;
			PopupDialog pd = new PopupDialog("Format VHD Host Drive", "VHD host drive format has completed.", false);
			pd.ShowDialog();
			CloseAutoPlay.StopClosePopupThread();
		}

		/// <summary>
		/// Passed to FolderBrowserDialog as a callback. In read-only mode it returns the host
		/// drive's model, or its signature if the device is unknown. Otherwise it asks for
		/// confirmation, sends PartitionAndFormatVhdHost and returns the signature, or an empty
		/// string when declined or on error.
		/// </summary>
		public string StartVhdHostFormat(bool readOnly, char driveSelected)
		{
			try
			{
				mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, true, false);
				string signature = "";

				// Find drive key based on drive letter
				if (DeviceRepository.mDriveLetterLookup.ContainsValue(driveSelected))
				{
					signature = DeviceRepository.mDriveLetterLookup.FirstOrDefault(s => driveSelected.Equals(s.Value)).Key;  // disk signature
				}
				// Strips the partition suffix after the last '-' to get the disk key. An unknown
				// letter leaves the signature empty, Substring then throws, and the catch returns
				// an empty string.
				signature = signature.Substring(0, signature.LastIndexOf('-'));
				MainWindow.mAppLog.LogText("StartVhdHostFormat: Target drive signature=" + signature);

				if (readOnly)
				{
					if (mMainWin.devices.mDeviceSigLookup.ContainsKey(signature))
					{
						signature = mMainWin.devices.mDeviceSigLookup[signature].DeviceModel;
					}
					return signature;
				}

				if (mMainWin.devices.mDeviceSigLookup.ContainsKey(signature))
				{
					bool bUseGpt = mMainWin.devices.mDeviceSigLookup[signature].IsGptDevice;
					string allDriveLetters = string.Empty;
					// Lists each letter on the disk as "E: F: " so the user sees every volume that
					// would be erased.
					string deviceLetters = mMainWin.devices.mDeviceSigLookup[signature].DeviceLetters.Replace(" ", String.Empty);

					foreach (char c in deviceLetters)
					{
						allDriveLetters += c.ToString() + ": ";
					}

					string desc = "Clicking 'Yes' will reformat the target drive you selected for the VHD host.\r\n" +
								  "This will erase all data on the selected drive!\r\n\r\n" +
								  "Please ensure that it's OK to permanently erase the following drives:\r\n" +
								  allDriveLetters + "\r\n\r\n" +
								  "You should only need to do this once, and not before every VHD backup.\r\n\r\n" +
								  "Do you want to continue?";

					PopupDialog pd = new PopupDialog("Format VHD Host Drive", desc, true);
					if (pd.ShowDialog() == true)
					{
						PipeServerCS4.MessageStruct ms = new PipeServerCS4.MessageStruct();
						// /UEFI is added for GPT disks. The drive root is taken from the browser's
						// DisplayFolder, and /L sets the label.
						ms.message = (bUseGpt ? "/UEFI" + " " : "") +
									 "/D" + " " + bvm.DisplayFolder.Substring(0, 3) + " " +
									 "/L" + " " + "VHD Host";
						ms.id = PipeServerCS4.MessageFlag.PartitionAndFormatVhdHost;
						MainWindow.mServicePipe.SendMessage(ms);
						MainWindow.mAppLog.LogText("StartVhdHostFormat: SendMessage=PartitionAndFormatVhdHost");
						Mouse.OverrideCursor = Cursors.Wait;
						CloseAutoPlay.StartClosePopupThread();
						return signature;
					}
				}
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("StartVhdHostFormat: Exception=" + e.Message);
			}
			return string.Empty;
		}

		private void btnBrowse_Click(object sender, RoutedEventArgs e)
		{
			// When auto-size is on and the data fits, the recommended size is requested. Otherwise
			// it is the typed GB plus one: "100" requests 101 GiB, which is 108447924224 bytes. An
			// empty size is logged and nothing is browsed.
			ulong requestedTotal;
			try
			{
				requestedTotal = (chkSize.IsChecked == true && mSourceDataTotal < mDeviceCapacity ? mSourceDataTotalInGb * 1024 * 1024 * 1024
																									: ((Convert.ToUInt64(tbSize.Text) + 1) * 1024 * 1024 * 1024));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("btnBrowse_Click: Size exception=" + ex.Message);
				return;
			}

            // Show warning about formatting VHD Host drive (only once after install)
            if (mBackupConfig.HasVhdWarningDisplayed == false)
            {
                string desc = "Prior to creating your first VHD backup, you should" + Environment.NewLine +
                              "format the VHD host drive. This will ensure that" + Environment.NewLine +
                              "your system can start from your backup drive." + Environment.NewLine + Environment.NewLine +
                              "You can do this by clicking the format button after" + Environment.NewLine +
                              "you select your host drive on the next screen.";
                PopupDialog pd = new PopupDialog("Format VHD Host Drive", desc, false);
                pd.ShowDialog();
                mBackupConfig.HasVhdWarningDisplayed = true;
            }

			// The dialog receives the requested byte total and calls StartVhdHostFormat when the
			// user asks to format a host.
			bvm = new FolderBrowserDialog(true, requestedTotal, StartVhdHostFormat);
			bvm.Owner = mMainWin;
			if (bvm.ShowDialog() == true)
			{
				stackVhdCapacity.IsEnabled = true;
				stackVhdCapacity.Opacity = 1;
				if (VhdRepository.Instance._vhds.Count == 0)
				{
					tbCaption.Text = AppStrings.Vhd_InstallCaption2;
				}

				// On Windows 7, local hosts with sectors larger than 512 bytes are refused and the
				// page is left unchanged.
				if (bvm.DisplayFolder.Substring(0, 2) != @"\\" && OSVersionInfo.IsWin7)
				{
					uint lpSectorsPerCluster = 0;
					uint lpBytesPerSector = 0;
					uint lpNumberOfFreeClusters = 0;
					uint lpTotalNumberOfClusters = 0;
					NativeMethods.GetDiskFreeSpace(bvm.DisplayFolder.Substring(0, 3), out lpSectorsPerCluster, out lpBytesPerSector, out lpNumberOfFreeClusters, out lpTotalNumberOfClusters);

					if (lpBytesPerSector > 512)
					{
						string tempStr = String.Format(AppStrings.Vhd_SectorLimit, lpBytesPerSector);
						PopupDialog pd = new PopupDialog(SkinSettingsAccess.ProductName, tempStr, false);
						pd.ShowDialog();
						return;
					}
				}

				try
				{
					// Warns when the chosen drive letter belongs to the source device but still
					// accepts the choice.
					if (mMainWin.devices.mSourceDevicePtr.DeviceLetters.IndexOf(bvm.DisplayFolder[0]) != -1)
					{
						var pd = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Vhd_BootTargetWarning, false);
						pd.ShowDialog();
					}
				}
				catch (Exception ex)
				{
					MainWindow.mAppLog.LogError("btnBrowse_Click: Error warning OS drive as host -> Exception=" + ex.Message);
				}

				mMainWin.btnNext.IsEnabled = true;

				// GetVhdName concatenates directly, so the folder must end with a backslash.
				if (bvm.DisplayFolder[bvm.DisplayFolder.Length - 1] != '\\')
				{
					bvm.DisplayFolder += "\\";
				}
				tbxVhdPath.Text = GetVhdName(bvm.DisplayFolder);

				if (bvm.DisplayFolder.Substring(0, 2) == @"\\")
				{
					tbSize.Text = mSourceDataTotalInGb.ToString();
				}
				else
				{
					DriveInfo di = new DriveInfo(bvm.DisplayFolder.Substring(0, 3));
					// Usable space is free space minus 3 GiB, floored at zero. Existing VHD space
					// counts when old VHDs will be purged or during installation.
					mDeviceCapacity = (ulong)Math.Max(0L, (long)di.AvailableFreeSpace - 3221225472);  // subtract 3G

					if (MainWindow.mJobs.mCurrentJob.IsPurgeVhds || MainWindow.ArgsIsInstallation)
					{
						mDeviceCapacity += VhdRepository.Instance.AllVhdCapacity;
					}

					// The size box gets the capacity in GiB when the source data does not fit,
					// otherwise the recommended size.
					if (mSourceDataTotal > mDeviceCapacity)
					{
						tbSize.Text = (mDeviceCapacity / (1024 * 1024 * 1024)).ToString();
					}
					else
					{
						tbSize.Text = mSourceDataTotalInGb.ToString();
					}
				}
				mFlashingTextBinding.FlashingText = AppStrings.Vhd_BrowseNext;
			}
		}

		/// <summary>
		/// Builds the file name as folder + machine name + "-" + hour and minute, "-", month, day
		/// and four-digit year. The extension is .vhdx for a GPT source disk and .vhd otherwise.
		/// sourceFolder must end with a separator.
		/// </summary>
		private string GetVhdName(string sourceFolder)
		{
			DateTime dt = DateTime.Now;
			string fnTime = dt.ToString("HHmm-MMddyyyy");
			fnTime = fnTime.Replace('/', '-');
			fnTime = sourceFolder + Environment.MachineName + "-" + fnTime + (mMainWin.devices.mSourceDevicePtr.IsGptDevice ? ".vhdx" : ".vhd");
			return fnTime;
		}

		/// <summary>
		/// Sends AttachVhd with the selected VHD's quoted path and marks the item Attaching at
		/// once. The buttons change before the service replies.
		/// </summary>
		private void btnAttach_Click(object sender, RoutedEventArgs e)
		{
			Mouse.OverrideCursor = Cursors.Wait;

			var listViewItem = lvVhdView.SelectedItem as BackupSettings.Model.Vhds;
			PipeServerCS4.MessageStruct ms = new PipeServerCS4.MessageStruct();
			ms.message = "/VHDPATH" + " " +
						 "\"" + listViewItem.VhdPath + "\"";
			listViewItem.VhdAttachStatus = VhdAttachStatus.Attaching;

			btnAttach.IsEnabled = false;
			btnDetach.Content = AppStrings.Vhd_Detach;
			ms.id = PipeServerCS4.MessageFlag.AttachVhd;
			MainWindow.mServicePipe.SendMessage(ms);
			MainWindow.mAppLog.LogText("btnAttach_Click: SendMessage=AttachVhd");
			Mouse.OverrideCursor = null;
		}

		private void btnDetach_Click(object sender, RoutedEventArgs e)
		{
			var listViewItem = lvVhdView.SelectedItem as BackupSettings.Model.Vhds;
			PipeServerCS4.MessageStruct ms = new PipeServerCS4.MessageStruct();
			ms.message = "/VHDPATH" + " " +
						 "\"" + listViewItem.VhdPath + "\"";

			// Tells the dialog which actions fit the item's current attach status.
			bool isAttachEnabled = listViewItem.VhdAttachStatus != VhdAttachStatus.Attaching;
			bool isDetachEnabled = (listViewItem.VhdAttachStatus == VhdAttachStatus.DetachedWithData ||
									listViewItem.VhdAttachStatus == VhdAttachStatus.DetachedNoData);
			DetachVhd pd = new DetachVhd(listViewItem.VhdPath, isAttachEnabled, isDetachEnabled);
			pd.Owner = mMainWin;
			if (pd.ShowDialog() == true)
			{
				Mouse.OverrideCursor = Cursors.Wait;
				if (pd.mDeleteVhd == false)
				{
					btnAttach.IsEnabled = true;
					btnDetach.Content = AppStrings.Vhd_Delete;
					listViewItem.VhdAttachStatus = VhdAttachStatus.Detaching;
					MainWindow.mAppLog.LogText("btnDetach_Click: SendMessage=DetachVhd -> " + listViewItem.VhdPath);
				}
				else
				{
					mVhdWasDeleted = true;
					lvVhdView.SelectedIndex = 0;
					// Deleting reuses the DetachVhd message with a /DEL prefix. Plain detach marks
					// the item Detaching and switches the button to Delete.
					ms.message = "/DEL" + " " + ms.message;
					MainWindow.mAppLog.LogText("btnDetach_Click: SendMessage=DetachVhd (Delete) -> " + listViewItem.VhdPath);
				}
				ms.id = PipeServerCS4.MessageFlag.DetachVhd;
				MainWindow.mServicePipe.SendMessage(ms);
			}
		}

		private void lvVhdView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var vhd = lvVhdView.SelectedItem as BackupSettings.Model.Vhds;
			if (vhd != null)
			{
				// Detached items can only be deleted, detaching ones can be reattached or deleted,
				// and attaching ones can be detached. Any other status leaves the buttons as they
				// were.
				switch (vhd.VhdAttachStatus)
				{
					case VhdAttachStatus.DetachedNoData:
					case VhdAttachStatus.DetachedWithData:
						btnAttach.IsEnabled = false;
						btnDetach.IsEnabled = true;
						btnDetach.Content = AppStrings.Vhd_Delete;
						break;

					case VhdAttachStatus.Detaching:
						btnAttach.IsEnabled = true;
						btnDetach.IsEnabled = true;
						btnDetach.Content = AppStrings.Vhd_Delete;
						break;

					case VhdAttachStatus.Attaching:
						btnAttach.IsEnabled = false;
						btnDetach.IsEnabled = true;
						btnDetach.Content = AppStrings.Vhd_Detach;
						break;
				}
			}
		}
	}
}
