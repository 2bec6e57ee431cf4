using System;
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-systemorvhd.xaml
	/// The system backup goes either to a backup drive or into a virtual drive (VHD).
	/// </summary>
	public partial class CtrlSystemOrVhd : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();

		public CtrlSystemOrVhd()
		{
			InitializeComponent();
			SystemOrVhdCaption.DataContext = mFlashingTextBinding;
		}

		/// <summary>
		/// Runs on every visit: the trial version offers no VHD, and the choice follows the job.
		/// </summary>
		public void Initialize()
		{
			bool trial = mMainWin.IsTrialSoftware;
			gridVhd.IsEnabled = !trial;
			tbTrialOptions.Visibility = trial ? Visibility.Visible : Visibility.Hidden;

			bool isVhd = !trial && MainWindow.mJobs.mCurrentJob != null && MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup;
			radioVhd.IsChecked = isVhd;
			radioHdd.IsChecked = !isVhd;
		}

		/// <summary>
		/// Next: the job becomes a drive or a VHD system backup, and the target or the VHD
		/// manager follows.
		/// </summary>
		public void SystemOrVhdNextHandler()
		{
			try
			{
				if (MainWindow.mJobs.mCurrentJob == null)
				{
					MainWindow.mJobs.CreateSystemJob();
				}

				if (radioHdd.IsChecked == true)
				{
					MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup = false;
					MainWindow.mJobs.mCurrentJob.IsSystemBackup = true;
					mMainWin.DisplayUiPage(UiPage.BootTargetPage);
				}
				else
				{
					MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup = true;
					mMainWin.DisplayUiPage(UiPage.VhdManagerPage);
				}
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("SystemOrVhdNextHandler: Exception error=" + ex.Message);
			}
		}
	}
}
