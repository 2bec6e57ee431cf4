using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;
using BackupUtilities.Shared;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-backupresults.xaml
	/// The results of a run: status, totals, the optional shutdown countdown and the BitLocker
	/// recovery key written to the desktop.
	/// </summary>
	public partial class CtrlBackupResults : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();
		/// <summary>
		/// The status code the service ended the run with; 0 is success.
		/// </summary>
		public int mBackupStatus = 0;

		/// <summary>
		/// Seconds the user has to stop the shutdown that follows the run.
		/// </summary>
		private const int ShutdownSeconds = 60;

		public CtrlBackupResults()
		{
			InitializeComponent();
			ResultsCaption.DataContext = mFlashingTextBinding;
		}

		/// <summary>
		/// Done on the results page: back to the job list when the run was started from it,
		/// otherwise the app closes.
		/// </summary>
		public void ResultsNextHandler()
		{
			if (MainWindow.ArgsIsLoadJobEditor)
			{
				MainWindowBindingSettings.Instance.IsDoneButton = 0;
				mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
				return;
			}
			mMainWin.Close();
		}

		/// <summary>
		/// Runs on its own thread: counts down while the user may cancel, then closes the app,
		/// whose closing asks the service to shut the PC down.
		/// </summary>
		public void ResultsShutdownCountdown()
		{
			for (int seconds = ShutdownSeconds; seconds > 0; seconds--)
			{
				if (!mMainWin.mShutdownStatus)
				{
					return;
				}
				int left = seconds;
				Dispatcher.BeginInvoke(new Action(() => tbShutdownCountdown.Text = "The computer will shut down in " + left + " seconds."));
				Thread.Sleep(1000);
			}

			if (mMainWin.mShutdownStatus)
			{
				MainWindow.mAppLog.LogText("ResultsShutdownCountdown: Shutting down");
				mMainWin.CloseApp();
			}
		}

		private void btnCancelShutdown_Click(object sender, RoutedEventArgs e)
		{
			mMainWin.mShutdownStatus = false;
			stackShutdown.Visibility = Visibility.Hidden;
			MainWindow.mAppLog.LogText("btnCancelShutdown_Click: Shutdown cancelled");
		}

		private void btnTab7Complete_Click(object sender, RoutedEventArgs e)
		{
			ResultsNextHandler();
		}

		/// <summary>
		/// Opens the recovery key file written to the desktop, then leaves as Done does.
		/// </summary>
		private void btnBitLockerKey_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Process.Start(GetSpecialFolderPath.GetDesktopFolder() + "\\BitLocker Recovery Key.txt");
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("btnBitLockerKey_Click: Exception error=" + ex.Message);
			}
			ResultsNextHandler();
		}
	}
}
