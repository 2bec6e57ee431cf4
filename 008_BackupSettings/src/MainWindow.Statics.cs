/*
 * Declares the static state that every part of the partial MainWindow class shares: parsed
 * argument flags, the singleton backup configuration and job repository, a log, two pipe clients,
 * and flags for ongoing transfer-reduction and VHD work. Static field initializers run no later
 * than the first use of the type, which App.OnStartup triggers through LoadAppArguments before any
 * window is created. The two enums give fixed numeric values to help pages and UI element styles.
 */
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;
using BackupSettings.DataAccess;

namespace BackupSettings
{
	public partial class MainWindow : Window
	{
		public static int mFullBackup = 0;
		public static AppArgumentType mAppArguments = AppArgumentType.None;
		public static string mArgumentList = string.Empty;
		public static string ArgsVhdPath = string.Empty;
		public static bool ArgsIsInstallation = false;
		/// <summary>
		/// Nullable, so null is a third state separate from true and false.
		/// </summary>
		private static bool? _argsIsLoadVhdManager = null;
		public static BackupConfig mBackupConfig = BackupConfig.Instance;
		public static Logging mAppLog = new Logging(Logging.LogFile.BackupSettings);
		public static BackupJobRepository mJobs = BackupJobRepository.Instance;
		public static TextBlock mHelpMessage = null;
		public static TextBlock mHelpMessageHeader = null;
		public static PipeClient mServicePipe = new PipeClient(PipeAccess.Service, Logging.LogFile.BackupSettings);
		public static bool mReduceTrnsActive = false;
		public static bool mReduceTrnsCancelled = false;
		public static bool mVhdActive = false;
		public static string mSysRpOffForEdit = string.Empty;
		public static string mVhdRpOffForEdit = string.Empty;
		/// <summary>
		/// Nullable like the field above, so it can hold true, false or null.
		/// </summary>
		public static bool? mRpOnAfterEdit = null;
		private static PipeClient mProgressPipe = new PipeClient(PipeAccess.Progress, Logging.LogFile.BackupSettings);
		private static MainWindowBindingSettings mMwbs = MainWindowBindingSettings.Instance;

		/// <summary>
		/// The values are numbered explicitly from 0 to 19, one per help page.
		/// </summary>
		public enum HelpStatePages
		{
			IntroductionPage = 0,
			StartPageClone = 1,
			StartPageBackup = 2,
			SystemOrVhdPage = 3,
			TargetDevicePage = 4,
			FlashDrivePage = 5,
			VhdManagerPage = 6,
			LaunchOptionsPage = 7,
			ExtraDataDrivePage = 8,
			SchedulerPage = 9,
			ReduceTransferPage = 10,
			FormatConfigPage = 11,
			CloudResultsPage = 12,
			ConfirmationPage = 13,
			FormatInProcessPage = 14,
			TransferInProgress = 15,
			TransferComplete = 16,
			BackupJobManager = 17,
			EncryptionPage = 18,
			FullSystemVhdPage = 19,
		}

		public enum UiType
		{
			None = 0,
			Next = 1,
			Back = 2,
			Help = 3,
			GridHelp = 4,
			GridDevCap = 5,
			TrnMain = 6,
			TrnFlyover = 7,
			MainCaption = 8,
			SmallCaption = 9,
			Header = 10,
			HeaderDark = 11,
			Normal = 12,
			NormalSmall = 13,
			NormalVerySmall = 14,
			NormalTiny = 15,
			NormalLarge = 16,
		}
	}
}
