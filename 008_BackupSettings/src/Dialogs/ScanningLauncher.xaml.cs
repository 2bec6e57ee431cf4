using System;
using System.Threading;
using System.Windows;
using BackupSettings.Resources;
using BackupSettings.Shared;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Runs the source data scan (ScanningForDataExclusion.CreateScanningDictionary) on a worker
    /// thread, showing the folder being scanned, and closes itself when the scan is done.
    /// </summary>
    public partial class ScanningLauncher : Window
    {
        public delegate void UpdateScanningPathDelegate(string path);

        public ScanningLauncher()
        {
            InitializeComponent();
            Title = global::Shared.SkinSettingsAccess.ProductName;
            tbCalculating.Text = AppStrings.App_Calculating;
        }

        public void UpdateScanningPath(string path)
        {
            Dispatcher.BeginInvoke(new Action(() => tbPath.Text = path));
        }

        private void ScanningLauncher_Loaded(object sender, RoutedEventArgs e)
        {
            ScanningForDataExclusion.Inst.mUpdateScanningPathCallback = UpdateScanningPath;
            Thread scan = new Thread(() =>
            {
                ScanningForDataExclusion.Inst.CreateScanningDictionary();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ScanningForDataExclusion.Inst.mUpdateScanningPathCallback = null;
                    DialogResult = true;
                }));
            });
            scan.IsBackground = true;
            scan.Start();
        }
    }
}
