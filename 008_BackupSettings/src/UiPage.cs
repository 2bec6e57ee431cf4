namespace BackupSettings
{
	/// <summary>
	/// The wizard pages MainWindow.DisplayUiPage switches between, one tab each.
	/// </summary>
	public enum UiPage
	{
		InstallPage,
		IntroductionPage,
		SystemOrVhdPage,
		BootTargetPage,
		VhdManagerPage,
		VhdRestorePage,
		LaunchOptionsPage,
		SchedulerPage,
		ReduceTransferPage,
		FormatterPage,
		CloudResultsPage,
		ConfirmPage,
		BackupInProgressPage,
		BackupResultsPage,
		BackupJobListPage,
		EncryptionPage,
		FullSystemSchedulerPage,
		SysDataBackupPage,
		PeInstall
	}
}
