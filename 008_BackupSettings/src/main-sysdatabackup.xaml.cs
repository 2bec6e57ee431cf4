using System;
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-sysdatabackup.xaml
	/// Whether the backup drive keeps an extra data drive (data vault) besides the system backup,
	/// and whether its partitions are laid out again.
	/// </summary>
	public partial class CtrlSysDataBackupOption : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

		/// <summary>
		/// What the service reported for the current target: it already holds a data vault.
		/// </summary>
		public bool mDataVaultExists = false;
		/// <summary>
		/// The user chose otherwise than the target's current state, so the partitions must be
		/// planned again.
		/// </summary>
		public bool mDataVaultStatusChanged = false;
		/// <summary>
		/// Set when the target changed since the last answer, so the next visit asks again.
		/// </summary>
		public bool mNewStatusNeeded = false;
		public int mAccessCount = 0;

		public bool IsDataVaultSelected => toggleCreateDataDrive.IsChecked == true;

		public CtrlSysDataBackupOption()
		{
			InitializeComponent();
			mMainWin.btnNext.IsEnabled = false;
			GetExtraDriveStatus();
		}

		/// <summary>
		/// Asks the service whether the target already holds a data vault for this source; the
		/// reply IsDataVaultCreatedDone comes back through SetDefaultOption.
		/// </summary>
		public void GetExtraDriveStatus()
		{
			try
			{
				string source = mMainWin.devices.mSourceDevicePtr?.DeviceSignature ?? string.Empty;
				string target = mMainWin.mDevice?.DeviceSignature ?? string.Empty;
				var message = new PipeServer.MessageStruct
				{
					id = PipeServer.MessageFlag.IsDataVaultCreated,
					message = "/SRC " + source + " /TRG " + target
				};
				MainWindow.mServicePipe.SendMessage(message);
				MainWindow.mAppLog.LogText("GetExtraDriveStatus: SendMessage=IsDataVaultCreated");
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("GetExtraDriveStatus: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// The service's answer: an existing vault is kept by default and the layout is left as it
		/// is.
		/// </summary>
		public void SetDefaultOption(bool isCreated)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				mDataVaultExists = isCreated;
				mDataVaultStatusChanged = false;
				toggleCreateDataDrive.IsChecked = isCreated;
				toggleEditDriveConfig.IsChecked = !isCreated;
				mMainWin.btnNext.IsEnabled = true;
			}));
		}

		private void toggleCreateDataDrive_Click(object sender, RoutedEventArgs e)
		{
			mDataVaultStatusChanged = (toggleCreateDataDrive.IsChecked == true) != mDataVaultExists;
			if (mDataVaultStatusChanged)
			{
				toggleEditDriveConfig.IsChecked = true;
			}
		}
	}
}
