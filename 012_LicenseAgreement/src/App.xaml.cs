using System.Windows;

namespace LicenseAgreement
{
    /// <summary>
    /// Opens MainWindow (the licence agreement) at start.
    /// </summary>
    public partial class App : Application
    {
    }
}
