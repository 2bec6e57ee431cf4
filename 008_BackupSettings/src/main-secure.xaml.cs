using System.Windows;
using System.Windows.Controls;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-secure.xaml
	/// The start page of the secure boot product: it goes on to the choice of the target drive.
	/// </summary>
	public partial class CtrlSecure : UserControl
	{
		public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

		public CtrlSecure()
		{
			InitializeComponent();
		}

		private void btnSecureStart_Click(object sender, RoutedEventArgs e)
		{
			if (MainWindow.mJobs.mCurrentJob == null)
			{
				MainWindow.mJobs.CreateSystemJob();
			}
			mMainWin.DisplayUiPage(UiPage.BootTargetPage);
		}
	}
}
