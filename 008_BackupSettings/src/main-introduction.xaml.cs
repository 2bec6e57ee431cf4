using System.Windows.Controls;

namespace BackupSettings
{
	/// <summary>
	/// Interaction logic for main-introduction.xaml
	/// The first page of a run that has no backup job yet.
	/// </summary>
	public partial class CtrlIntroduction : UserControl
	{
		public FlashingCaption mFlashingTextBinding = new FlashingCaption();

		public CtrlIntroduction()
		{
			InitializeComponent();
			IntroductionCaption.DataContext = mFlashingTextBinding;
		}
	}
}
