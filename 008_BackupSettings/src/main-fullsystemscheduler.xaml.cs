using System;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using Shared;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-fullsystemscheduler.xaml
	/// The drive that holds the VHDs of a full-system VHD job: its capacity is recorded for the
	/// service, and older VHDs may be purged.
	/// </summary>
	public partial class CtrlFullSystemScheduler : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

		public CtrlFullSystemScheduler()
		{
			InitializeComponent();
			Initialize();
		}

		/// <summary>
		/// The VHD host of the job, connected or not; runs again on every device change.
		/// </summary>
		public void Initialize()
		{
			Devices host = GetHostDevice();
			tbHostModel.Text = host?.DeviceModel ?? AppStrings.Misc_DeviceUnidentified;
			tbHostCapacity.Text = host?.DeviceCapacityStr ?? string.Empty;
			tbHostStatus.Text = (host != null && host.IsDeviceConnected) ? AppStrings.App_Attached : AppStrings.App_Disconnected;
			chkPurgeVhds.IsChecked = MainWindow.mJobs.mCurrentJob != null && MainWindow.mJobs.mCurrentJob.IsPurgeVhds;
			mMainWin.btnNext.IsEnabled = true;
			mMainWin.btnBack.IsEnabled = true;
		}

		/// <summary>
		/// Next: records the host's capacity in the device list and the purge choice in the job.
		/// False, with a message, when the host is not connected.
		/// </summary>
		public bool UpdateHostCapacity()
		{
			try
			{
				Devices host = GetHostDevice();
				if (host == null || !host.IsDeviceConnected)
				{
					new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.BackupResult_Unavailable, false).ShowDialog();
					return false;
				}

				mMainWin.devices.SetVhdHostCapacity(host.DeviceSignature, host.DeviceCapacity);
				MainWindow.mJobs.mCurrentJob.IsPurgeVhds = chkPurgeVhds.IsChecked == true;
				MainWindow.mJobs.mCurrentJob.FlushJobChanges();
				return true;
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("UpdateHostCapacity: Exception error=" + ex.Message);
				return false;
			}
		}

		private Devices GetHostDevice()
		{
			string host = MainWindow.mJobs.mCurrentJob?.VhdHost ?? string.Empty;
			if (host != string.Empty && mMainWin.devices.mAllDeviceSigLookup.ContainsKey(host))
			{
				return mMainWin.devices.mAllDeviceSigLookup[host];
			}
			return mMainWin.mDevice;
		}
	}
}
