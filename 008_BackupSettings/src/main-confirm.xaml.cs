using System;
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-confirm.xaml
	/// The last step before the target is partitioned and formatted: the user confirms that the
	/// target will be erased.
	/// </summary>
	public partial class CtrlConfirm : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		/// <summary>
		/// Set when the wizard ends here without running the first backup; closing then says so.
		/// </summary>
		public bool mExitEarly = false;

		public CtrlConfirm()
		{
			InitializeComponent();
			Initialize();
		}

		/// <summary>
		/// Shows the target of the backup; runs on every visit.
		/// </summary>
		public void Initialize()
		{
			var device = mMainWin.mDevice;
			tbTab4Model.Text = device?.DeviceModel ?? string.Empty;
			tbTab4Capacity.Text = device?.DeviceCapacityStr ?? string.Empty;
			tbTab4Letters.Text = device?.DriveLetterDisplay ?? string.Empty;
		}

		private void chkTab4Confirm_Changed(object sender, RoutedEventArgs e)
		{
			if (mMainWin.TabItem4Confirm.IsSelected)
			{
				mMainWin.btnNext.IsEnabled = chkTab4Confirm.IsChecked == true || MainWindow.mVhdActive || MainWindow.ArgsIsFullSysBackup;
			}
		}

		/// <summary>
		/// Next on the confirm page (also called with no sender for scheduled runs): a VHD job
		/// first has its VHD created, whose reply starts the partitioning; any other target is
		/// partitioned and formatted now.
		/// </summary>
		public void TargetDeviceAccepted_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!MainWindow.ArgsIsScheduledBackup && !MainWindow.mVhdActive && !MainWindow.ArgsIsFullSysBackup && chkTab4Confirm.IsChecked != true)
				{
					return;
				}

				mMainWin.btnNext.IsEnabled = false;
				mMainWin.btnBack.IsEnabled = false;

				if (MainWindow.mVhdActive && MainWindow.mJobs.mCurrentJob != null && MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
				{
					new CtrlVhdManager(true);
				}
				else
				{
					mMainWin.LaunchServerPartitionProcess(false);
				}
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("TargetDeviceAccepted_Click: Exception error=" + ex.Message);
			}
		}
	}
}
