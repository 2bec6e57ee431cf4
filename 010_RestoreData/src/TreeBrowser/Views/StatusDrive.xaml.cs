using System;
using System.Windows.Controls;

using BackupUtilities;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Status of a backup target drive node: its label, whether it is connected, its size.
    /// </summary>
    public partial class StatusDrive : UserControl
    {
        public StatusDrive(string path)
        {
            InitializeComponent();
            tbDrive.Text = path ?? "(Drive Disconnected)";
            try
            {
                if (path == null)
                {
                    tbStatus.Text = "Disconnected";
                    return;
                }
                var drive = new Alphaleonis.Win32.Filesystem.DriveInfo(path);
                if (drive.IsReady)
                {
                    tbLabel.Text = drive.VolumeLabel;
                    tbStatus.Text = "Connected";
                    tbCapacity.Text = ((ulong)drive.TotalSize).ToFileSize(2);
                    tbFree.Text = ((ulong)drive.TotalFreeSpace).ToFileSize(2);
                }
                else
                {
                    tbStatus.Text = "Disconnected";
                }
            }
            catch (Exception ex)
            {
                tbStatus.Text = "Disconnected";
                MainWindow.Instance.mAppLog.LogError("StatusDrive: Exception error=" + ex.Message);
            }
        }
    }
}
