using System;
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
	/// Interaction logic for main-fullsystemscheduler.xaml
	/// The drive that holds the VHDs of a full-system VHD job: the share of its capacity chosen
	/// with the slider is recorded for the service, and older VHDs may be purged.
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
			// The recorded share in percent of the host; the whole drive while none is recorded.
			sliderHostShare.Value = (host == null || host.VhdHostCapacity == 0 || host.DeviceCapacity == 0) ? 100 : Math.Ceiling(host.VhdHostCapacity * 100.0 / (host.DeviceCapacity * host.DeviceBytesPerSector));
			sliderHostShare_ValueChanged(null, null);
			chkPurgeVhds.IsChecked = MainWindow.mJobs.mCurrentJob != null && MainWindow.mJobs.mCurrentJob.IsPurgeVhds;
			mMainWin.btnNext.IsEnabled = true;
			mMainWin.btnBack.IsEnabled = true;
		}

		/// <summary>
		/// Next: records the share of the host's capacity (bytes) in the device list and the purge
		/// choice in the job.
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

				mMainWin.devices.SetVhdHostCapacity(host.DeviceSignature, GetHostShare(host));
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

		/// <summary>
		/// The bytes of the host dedicated to backup: the slider's percent of its capacity (sectors
		/// times bytes per sector), so 50 on a 1 TB host gives 500 GB. The service compares the
		/// VHDs' sizes with it.
		/// </summary>
		private UInt64 GetHostShare(Devices host)
		{
			return (UInt64)(host.DeviceCapacity * host.DeviceBytesPerSector * (sliderHostShare.Value / 100));
		}

		private void sliderHostShare_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// ValueChanged fires while the XAML sets Value, before the page is initialized.
			Devices host = IsInitialized ? GetHostDevice() : null;
			if (host != null)
			{
				tbHostShare.Text = sliderHostShare.Value + "% (" + GetHostShare(host).ToFileSize() + ")";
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
