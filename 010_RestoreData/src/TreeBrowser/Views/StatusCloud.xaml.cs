/*
 * Fills the cloud job panel from a directory node: the name and catalogue path come straight from
 * the node, and the file and byte totals under the node's CloudId are read from that catalogue. A
 * failed read is logged and leaves the two totals blank.
 */
using System;
using System.Windows.Controls;

using BackupUtilities;
using RestoreData.TreeBrowser.Controllers;
using SqlItemQueue;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// The cloud backup job: its catalogue and what the store holds for it.
    /// </summary>
    public partial class StatusCloud : UserControl
    {
        public StatusCloud(DirectoryDisplayItem node)
        {
            InitializeComponent();
            tbName.Text = node.Name;
            tbCatalogue.Text = node.mObj as string;
            try
            {
                // Only a node whose mObj holds a catalogue path is counted; without one the totals
                // and the catalogue box stay empty.
                if (node.mObj is string)
                {
                    ulong files = 0;
                    ulong bytes = 0;
                    new SQLiteCloudDrive((string)node.mObj, MainWindow.Instance.mAppLog).GetFileSizeTotalForFolder(node.CloudId, (ushort)CloudDriveDataTypes.ItemData, ref files, ref bytes);
                    // With "###,##0", 1234567 files show as "1,234,567" and zero as "0".
                    tbFiles.Text = files.ToString("###,##0");
                    tbSize.Text = bytes.ToFileSize(2);
                }
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("StatusCloud: Exception error=" + ex.Message);
            }
        }
    }
}
