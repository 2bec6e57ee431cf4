using System.Windows;

namespace RestoreData
{
    /// <summary>
    /// RestoreData.exe, started with no arguments from the monitor's "Restore Data" item; the
    /// window is MainWindow (StartupUri).
    /// </summary>
    public partial class App : Application
    {
    }
}
