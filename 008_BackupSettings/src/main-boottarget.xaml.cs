using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-boottarget.xaml
	/// The device list page: the source of a transfer, the target of a backup, or the flash drive
	/// that WinPE is copied to.
	/// </summary>
	public partial class CtrlBootTarget : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();

		public bool CreateWinPeFlashDrive = false;
		public bool mDriverInstall = false;
		public bool mIsCurrentDriveSource = false;
		public bool mIsFlashDriveList = false;
		public bool NoDevicesConnected = false;
		public string mPreviousDevice = string.Empty;
		public int mPreviousIndex = -1;
		public Timer mDeviceSelectorTimer;
		public Timer mPeToFlashTimer;
		public Timer mFlashFreeSpaceTimer;

		public CtrlBootTarget()
		{
			InitializeComponent();
			BootTargetCaption.DataContext = mFlashingTextBinding;
			mFlashingTextBinding.FlashingText = AppStrings.Page2_tbTitle;
		}

		/// <summary>
		/// Fills the list with the devices the page asks for. Exclude leaves the source out of the
		/// target list, Include keeps it; ShowSourceDevice lists every device for the source of a
		/// transfer, ShowTargetDevice the targets once the source is chosen, ShowFlashDevice the
		/// removable drives that WinPE can be copied to.
		/// </summary>
		public void ConfigureDeviceScreen(DeviceListDisplay display)
		{
			try
			{
				bool ignoreSource = false;
				mIsFlashDriveList = false;

				switch (display)
				{
					case DeviceListDisplay.ShowSourceDevice:
						mIsCurrentDriveSource = true;
						ignoreSource = true;
						break;

					case DeviceListDisplay.ShowFlashDevice:
						mIsCurrentDriveSource = false;
						mIsFlashDriveList = true;
						CreateWinPeFlashDrive = true;
						break;

					case DeviceListDisplay.Include:
						mIsCurrentDriveSource = false;
						ignoreSource = true;
						break;

					default:
						mIsCurrentDriveSource = false;
						break;
				}

				mMainWin.devices._devices = mMainWin.devices.LoadDevices(mIsFlashDriveList, false, ignoreSource);
				mMainWin.devices.ConvertJobItemsFromStringsToLetters();
				listView1.DataContext = null;
				listView1.DataContext = mMainWin.devices._devices;

				listView1.Visibility = Visibility.Visible;
				lblPage2DeviceList.Visibility = Visibility.Visible;
				gridFlashProgress.Visibility = Visibility.Hidden;
				stackFlashDriveFormatType.Visibility = mIsFlashDriveList ? Visibility.Visible : Visibility.Collapsed;

				mFlashingTextBinding.FlashingText = mIsCurrentDriveSource ? AppStrings.Help_2_TargetPage1 : AppStrings.Page2_tbTitle;

				ShowSourceDevice(mMainWin.devices.mSourceDevicePtr);

				int index = GetSelectedDeviceIndex(mIsCurrentDriveSource);
				listView1.SelectedIndex = index;
				if (index == -1)
				{
					ShowTargetDevice(null);
				}

				if (mIsFlashDriveList && mFlashFreeSpaceTimer == null)
				{
					mFlashFreeSpaceTimer = new Timer(UpdateFlashFreeSpace, null, 1000, 2000);
				}

				mMainWin.btnNext.IsEnabled = listView1.SelectedItem != null;
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("ConfigureDeviceScreen: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// The list index to select: the chosen source, else the job's target or the device last
		/// chosen on this page, else the first connected device. -1 for an empty list.
		/// </summary>
		public int GetSelectedDeviceIndex(bool source)
		{
			var list = mMainWin.devices._devices;
			if (list == null || list.Count == 0)
			{
				return -1;
			}

			string signature = source ? mMainWin.devices.mSourceDeviceSig : mMainWin.mCurrentDevice;
			if (string.IsNullOrEmpty(signature) && !source && MainWindow.mJobs.mCurrentJob != null)
			{
				signature = MainWindow.mJobs.mCurrentJob.TargetSignature;
			}

			for (int i = 0; i < list.Count; i++)
			{
				if (!string.IsNullOrEmpty(signature) && list[i].DeviceSignature == signature)
				{
					return i;
				}
			}

			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].IsDeviceConnected)
				{
					return i;
				}
			}

			return 0;
		}

		/// <summary>
		/// Next on the page: a source goes on to the target list, a flash drive is made bootable by
		/// the service (its reply starts CopyPeToFlash), a removable target first gets the boot
		/// driver, and any other target is stored and the launch options follow.
		/// </summary>
		public void BootTargetNextHandler()
		{
			try
			{
				Devices device = listView1.SelectedItem as Devices;
				if (device == null)
				{
					MainWindow.mAppLog.LogText("BootTargetNextHandler: No device selected");
					return;
				}

				if (mIsCurrentDriveSource)
				{
					mMainWin.LaunchFormatterScreen();
					return;
				}

				mMainWin.mDevice = device;

				if (mIsFlashDriveList)
				{
					mMainWin.devices.FlushSelectionDevice(String.Empty, device.DeviceSignature, null, null);
					mMainWin.btnNext.IsEnabled = false;
					mMainWin.btnBack.IsEnabled = false;
					listView1.Visibility = Visibility.Hidden;
					lblPage2DeviceList.Visibility = Visibility.Hidden;
					gridFlashProgress.Visibility = Visibility.Visible;
					tbFlashProgress.Text = AppStrings.App_Formatting;

					var message = new PipeServer.MessageStruct
					{
						id = PipeServer.MessageFlag.MakeFlashDriveActive,
						message = (radioFlashUefi.IsChecked == true ? "/UEFI " : "") + "/L " + "WinPE"
					};
					MainWindow.mServicePipe.SendMessage(message);
					MainWindow.mAppLog.LogText("BootTargetNextHandler: SendMessage=MakeFlashDriveActive");
					return;
				}

				if (device.IsRemovableMedia && !device.IsDriverInstalled && !mDriverInstall)
				{
					// The service answers InstallRdDriverDone, which comes back through DriverInstalled.
					mDriverInstall = true;
					mMainWin.btnNext.IsEnabled = false;
					var message = new PipeServer.MessageStruct { id = PipeServer.MessageFlag.InstallRemovableMediaDriver, message = device.DeviceId };
					MainWindow.mServicePipe.SendMessage(message);
					MainWindow.mAppLog.LogText("BootTargetNextHandler: SendMessage=InstallRemovableMediaDriver");
					return;
				}

				SetTargetDevice(device);
				GoOnFromTarget();
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("BootTargetNextHandler: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// The boot driver of the removable target is in place: the target is stored with its
		/// driver flag and the wizard goes on.
		/// </summary>
		public void DriverInstalled()
		{
			try
			{
				mMainWin.btnNext.IsEnabled = true;
				Devices device = listView1.SelectedItem as Devices;
				if (device == null)
				{
					return;
				}

				mMainWin.mDevice = device;
				device.IsDriverInstalled = true;
				SetTargetDevice(device);
				mDriverInstall = false;
				GoOnFromTarget();
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("DriverInstalled: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// The job editor moved the job to the device selected here.
		/// </summary>
		public void ChangeBackupTarget()
		{
			try
			{
				Devices device = listView1.SelectedItem as Devices;
				if (device == null || MainWindow.mJobs.mCurrentJob == null)
				{
					return;
				}

				mMainWin.mDevice = device;
				if (MainWindow.mJobs.mCurrentJob.TargetSignature != device.DeviceSignature)
				{
					MainWindow.mJobs.mCurrentJob.UpdateTargeteSignature(MainWindow.mJobs.mCurrentJob.SourceSignature, device.DeviceSignature);
					MainWindow.mJobs.mCurrentJob.TargetSignature = device.DeviceSignature;
				}
				SetTargetDevice(device);
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("ChangeBackupTarget: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// A transfer, a restore and a backup launched for an existing job go straight on to the
		/// partitions (Back from there returns here or to the job list); a new setup goes on to the
		/// launch options first.
		/// </summary>
		private void GoOnFromTarget()
		{
			if (MainWindow.mBackupConfig.ConfigCloningSoftware || MainWindow.ArgsIsRestoreProcess || MainWindow.ArgsIsJobGuid
				|| (mMainWin.mBackupJobListPage != null && mMainWin.mBackupJobListPage.mLaunchBackup))
			{
				mMainWin.LaunchFormatterScreen();
			}
			else
			{
				mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
			}
		}

		private void SetTargetDevice(Devices device)
		{
			mMainWin.devices.mTargetDevicePtr = device;
			mMainWin.devices.mTargetDeviceSig = device.DeviceSignature;
			mMainWin.mCurrentDevice = device.DeviceSignature;
			mMainWin.devices.FlushSelectionDevice(String.Empty, device.DeviceSignature, null, mDriverInstall ? (bool?)true : null);
		}

		private void listView1_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Devices device = listView1.SelectedItem as Devices;
			ShowTargetDevice(device);
			if (device != null)
			{
				mPreviousIndex = listView1.SelectedIndex;
			}
			if (mMainWin != null && mMainWin.TabItem3Destination.IsSelected && !mDriverInstall)
			{
				mMainWin.btnNext.IsEnabled = device != null;
			}
		}

		private void ShowTargetDevice(Devices device)
		{
			lblPage2Model.Text = device == null ? AppStrings.Page2_tbNoDevSel : device.DeviceModel;
			lblPage2TargetInterface.Text = device == null ? string.Empty : device.DeviceInterface;
			lblPage2Capacity.Text = device == null ? string.Empty : device.DeviceCapacityStr;
			lblPage2UsedSpace.Text = device == null ? string.Empty : (device.DeviceUsedSpace * 512ul).ToFileSize(1) + " " + AppStrings.Page2_tbUsedSpace;
			lblPage2Letters.Text = device == null ? string.Empty : device.DeviceLetters;
		}

		private void ShowSourceDevice(Devices device)
		{
			lblPage2SourceModel.Text = device == null ? string.Empty : device.DeviceModel;
			lblPage2SourceInterface.Text = device == null ? string.Empty : device.DeviceInterface;
			lblPage2SourceCapacity.Text = device == null ? string.Empty : device.DeviceCapacityStr;
			lblPage2SourceUsed.Text = device == null ? string.Empty : (device.DeviceUsedSpace * 512ul).ToFileSize(1) + " " + AppStrings.Page2_tbUsedSpace;
			lblPage2SourceLetters.Text = device == null ? string.Empty : device.DeviceLetters;
		}

		/// <summary>
		/// While the flash drive list shows, the free space of the selected drive is kept current.
		/// </summary>
		private void UpdateFlashFreeSpace(object state)
		{
			try
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					Devices device = listView1.SelectedItem as Devices;
					if (!mIsFlashDriveList || device == null || string.IsNullOrWhiteSpace(device.DeviceLetters))
					{
						return;
					}
					var drive = new DriveInfo(device.DeviceLetters.Trim().Substring(0, 1));
					if (drive.IsReady)
					{
						lblPage2UsedSpace.Text = ((ulong)drive.AvailableFreeSpace).ToFileSize(1);
					}
				}));
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("UpdateFlashFreeSpace: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// Started by the service's FlashDriveActivated reply: copies the WinPE files from the ISO
		/// folder onto the flash drive made bootable, with the progress on the page.
		/// </summary>
		public class CopyPeToFlash
		{
			private MainWindow mMw;
			private CtrlBootTarget mPage;

			public CopyPeToFlash(MainWindow mw, CtrlBootTarget page)
			{
				mMw = mw;
				mPage = page;
			}

			public void CopyWinPeFiles(object stateInfo)
			{
				bool success = false;
				try
				{
					string source = Logging.GetWinPeIsoPath();
					string letters = string.Empty;
					mPage.Dispatcher.Invoke(new Action(() => letters = mMw.mDevice.DeviceLetters));
					string target = letters.Trim().Substring(0, 1) + ":\\";

					string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
					for (int i = 0; i < files.Length; i++)
					{
						string dest = Path.Combine(target, files[i].Substring(source.TrimEnd('\\').Length + 1));
						Directory.CreateDirectory(Path.GetDirectoryName(dest));
						File.Copy(files[i], dest, true);

						int percent = (i + 1) * 100 / files.Length;
						string name = Path.GetFileName(files[i]);
						mPage.Dispatcher.BeginInvoke(new Action(() =>
						{
							mPage.pbFlashProgress.Value = percent;
							mPage.tbFlashProgress.Text = name + " " + percent + "%";
						}));
					}
					success = true;
					MainWindow.mAppLog.LogText("CopyWinPeFiles: WinPE copied to " + target);
				}
				catch (Exception ex)
				{
					MainWindow.mAppLog.LogError("CopyWinPeFiles: Exception error=" + ex.Message);
				}

				mPage.Dispatcher.BeginInvoke(new Action(() =>
				{
					new PopupDialog(SkinSettingsAccess.ProductName, success ? AppStrings.App_Success : AppStrings.Errors_FormatterFailed, false).ShowDialog();
					mPage.CreateWinPeFlashDrive = false;
					if (MainWindow.ArgsIsCreateFlashDriveNow)
					{
						mMw.Close();
						return;
					}
					mMw.btnNext.IsEnabled = true;
					mMw.btnBack.IsEnabled = true;
					mPage.listView1.Visibility = Visibility.Visible;
					mPage.lblPage2DeviceList.Visibility = Visibility.Visible;
					mPage.gridFlashProgress.Visibility = Visibility.Hidden;
					mMw.DisplayUiPage(UiPage.InstallPage);
				}));
			}
		}
	}
}
