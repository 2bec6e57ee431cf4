using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BackupSettings.Resources;
using BackupSettings.Shared;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Runs the source data scan (ScanningForDataExclusion.CreateScanningDictionary) on a worker
    /// thread, showing the folder being scanned, and closes itself when the scan is done.
    /// </summary>
    public class ScanningLauncher : Window
    {
        public delegate void UpdateScanningPathDelegate(string path);

        private readonly TextBlock mPath;

        public ScanningLauncher()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Title = global::Shared.SkinSettingsAccess.ProductName;

            mPath = new TextBlock { Width = 400, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 10, 0, 0) };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = AppStrings.App_Calculating });
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 16, Margin = new Thickness(0, 10, 0, 0) });
            panel.Children.Add(mPath);
            Content = new Border { BorderThickness = new Thickness(1), BorderBrush = System.Windows.Media.Brushes.Gray, Child = panel };

            Loaded += ScanningLauncher_Loaded;
        }

        public void UpdateScanningPath(string path)
        {
            Dispatcher.BeginInvoke(new Action(() => mPath.Text = path));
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
