using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static BackupUtilities.PipeServer;
using BackupSettings.Dialogs;
using BackupSettings.TreeBrowser.Controllers;
using BackupUtilities;

namespace BackupSettings
{
    public partial class CtrlInstallBackup : UserControl
    {
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();
		static BackupConfig mBackupConfig = BackupConfig.Instance;

		/// <summary>
		/// Read once when the type is first used, so the main window must already exist by then.
		/// </summary>
		static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

		public CtrlInstallBackup()
		{
			try
			{
				// Different settings exist for 'installing with or without a backup' vs. 'Public jobs configuration during install',
				// the custom settings are coordinated by using a message from this dialog and matching 'if' statements where these settings apply.
				DirectorySelectorController.mPublicJobBrowser = true;
				DirectorySelectorController.mFullTree = true;
				DirectorySelectorController.mIsTabs = true;

				InitializeComponent();
				this.InstallCaption.DataContext = mFlashingTextBinding;
				if (!SiteLicenseConfig.Instance.AllowDataBackupDuringInstall)
				{
					// Runs the Next step straight away from the constructor, before the user can
					// pick an option, when the site licence forbids a file backup during install.
					InstallBackupNextHandler();
					return;
				}
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("CtrlInstallBackup: Exception=" + ex.Message);
			}
		}

		public void InstallBackupNextHandler()
		{
			DirectorySelectorController.mRootItemStatic = null;
			if (this.radSystemBackup.IsChecked == true)
			{ 
				// HandleNewSystemBkupJob() contains some of the same logic
				if (MainWindow.mJobs.mCurrentJob == null )
				{
					MainWindow.mJobs.CreateSystemJob();
				}
				// An enabled site licence decides VHD access, and the user's ConfigVhdAccess
				// setting is not consulted.
				if ( SiteLicenseConfig.Instance.SiteLicenseEnabled)
                {
					// Site License agreement might allow VHD Access
					if(SiteLicenseConfig.Instance.AllowVhdsDuringInstall)
                    {
						mMainWin.DisplayUiPage( UiPage.SystemOrVhdPage );
					}
					else
                    {
						// Site License agreement does not allow VHD Access
						mMainWin.DisplayUiPage(UiPage.BootTargetPage);
					}
				}
				else
				{
					if (mBackupConfig.ConfigVhdAccess)
					{
						// User wants VHD Access
						mMainWin.DisplayUiPage( UiPage.SystemOrVhdPage );
					}
					else
					{
						// User does not want VHD Access
						mMainWin.DisplayUiPage(UiPage.BootTargetPage);
					}
				}
			}
			else
			{
				Mouse.OverrideCursor = Cursors.Wait;
				MainWindow.mJobs.mCurrentJob = null;
				BackupJobBrowser.mIsEdit = false;
				BackupJobBrowser.mReset = true;
				// HandleNewDataBkupJob() contains some of the same logic
				bool? dialogResult = BackupJobBrowser.Inst.ShowDialog();
				Mouse.OverrideCursor = null;
				if ( dialogResult == true )
				{
					// mCurrentJob was cleared before the dialog, so it is expected to hold the new
					// job once the dialog returns true.
					ShortGuid jobId = (ShortGuid)MainWindow.mJobs.mCurrentJob.JobId;
					var sqlite = new SqlItemQueue.SQLiteFileVersions( jobId.ToString(), true, MainWindow.mAppLog );
					MainWindow.mJobs.mCurrentJob.FlushJobChanges();

					MessageStruct txMsg = new MessageStruct
					{
						id = MessageFlag.StartFileWatcher
					};
					// The job is flushed before the file-watcher start message is sent, so the
					// service is told only after the changes are written.
					MainWindow.mServicePipe.SendMessage(txMsg);
					MainWindow.mAppLog.LogText("InstallBackupNextHandler: SendMessage=StartFileWatcher");

					// If JobEditor is enabled, handle that specially.
					if(MainWindow.ArgsIsLoadJobEditor)
					{
						mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
						// In job-editor mode the job list is shown first, and an incremental
						// backup may still follow.
						if (BackupJobBrowser.Inst.Result == 2)
						{
							mMainWin.LaunchIncrementalBackup(true);
						}      
					}
					else
                    { 
						if (BackupJobBrowser.Inst.Result == 2)
						{
							mMainWin.LaunchIncrementalBackup(true);
						}
						else if (BackupJobBrowser.Inst.tsSchedule.IsChecked == true)
						{
							mMainWin.DisplayUiPage(UiPage.SchedulerPage);
						}
						else
						{
							mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
						}
					}
				}
				// The browser is closed whether the dialog was accepted or not.
				BackupJobBrowser.Inst.Close();
			}
		}

		public void InstallBackupBackHandler()
		{
			// Destroy current job because the user has opted to exit the page without attempting a data backup
			if (MainWindow.mJobs.mCurrentJob != null)
			{
				MainWindow.mJobs.mCurrentJob.RemoveJob();
			}

			mMainWin.DisplayUiPage(UiPage.BackupJobListPage);
		}

		private void tsSystemBackup_Checked(object sender, RoutedEventArgs e)
		{
			CheckNextButton();
			return;
		}

		private void tsDataBackup_Checked(object sender, RoutedEventArgs e)
		{
			CheckNextButton();
			return;
		}

		private void tsSystemBackup_Unchecked(object sender, RoutedEventArgs e)
		{
			CheckNextButton();
			return;
		}

		private void tsDataBackup_Unchecked(object sender, RoutedEventArgs e)
		{
			CheckNextButton();
			return;
		}

		/// <summary>
		/// Next is disabled only when both options read exactly false; a null IsChecked counts as a
		/// choice and enables it.
		/// </summary>
		private void CheckNextButton()
		{
			if (radSystemBackup.IsChecked == false)
			{
				if (radDataBackup.IsChecked == false)
				{
					mMainWin.btnNext.IsEnabled = false;
				}
				else
				{
					mMainWin.btnNext.IsEnabled = true;
				}
			}
			else
			{
				mMainWin.btnNext.IsEnabled = true;
			}
			return;
		}
	}
}
