using System.Windows;

namespace BackupMonitor
{
    /// <summary>
    /// Tray program start. The monitor window is made the application's main window and stays hidden
    /// until the tray icon is clicked; its constructor does the start-up checks.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new MainWindow();
        }
    }
}
