using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace BackupSettings
{
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			// Must run before any element is created, so that bindings format dates and numbers
			// with the user's culture rather than the en-US default.
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
				new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
			base.OnStartup(e);

			// The window reads every flag from the static argument state, so it is parsed first.
			BackupSettings.MainWindow.LoadAppArguments();
			string argument = e.Args.Length == 0 ? null : e.Args[0];
			MainWindow window = new MainWindow(argument);
			window.Show();
		}
	}
}
