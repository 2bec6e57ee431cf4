using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using BackupUtilities;
using BackupSettings.Model;
using RestoreData.TreeBrowser.Controllers;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// The restore of everything checked in the job tree (folders and files) to the destination
    /// picked below it, or to where it was backed up from; then its progress. The service scans
    /// the job (ScanProcessDone with the totals), sends the progress on the restore pipe and ends
    /// with RestoreComplete.
    /// </summary>
    public partial class StatusProgress : UserControl
    {
        /// <summary>
        /// Set when a restore has finished; the next change of the selection clears its result.
        /// </summary>
        public bool mResetNeeded = false;

        private PipeClient mRestorePipe = null;
        private ulong mByteTotal = 0;
        private bool mRestoreRunning = false;

        public StatusProgress()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the result of the last restore.
        /// </summary>
        public void ResetControls()
        {
            mResetNeeded = false;
            pbRestore.Value = 0;
            pbRestore.Visibility = Visibility.Hidden;
            tbStatus.Text = string.Empty;
            RestoreItemChecked();
        }

        /// <summary>
        /// A file or folder was checked or unchecked: shows what is selected and enables Restore.
        /// </summary>
        public void RestoreItemChecked()
        {
            int count = GetRestoreItems().Count;
            tbSelected.Text = count == 0 ? "Check the files and folders to restore." : count.ToString() + (count == 1 ? " item selected." : " items selected.");
            btnRestore.IsEnabled = (count > 0) && !mRestoreRunning;
        }

        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            RestoreClick();
        }

        /// <summary>
        /// Writes the restore job of the checked items and asks the service to run it.
        /// </summary>
        public void RestoreClick()
        {
            try
            {
                List<BackupJobItem> items = GetRestoreItems();
                if (items.Count == 0)
                    return;

                Mouse.OverrideCursor = Cursors.Wait;
                mRestoreRunning = true;
                btnRestore.IsEnabled = false;
                mByteTotal = 0;
                pbRestore.Value = 0;
                pbRestore.IsIndeterminate = true;
                pbRestore.Visibility = Visibility.Visible;
                tbStatus.Foreground = new SolidColorBrush(Colors.Black);
                tbStatus.Text = "Scanning...";
                tbDestination.Text = "To: " + (string.IsNullOrEmpty(TargetRootView.Controller?.TargetPath) ? "the original location" : TargetRootView.Controller.TargetPath);

                new BackupJobs().CreateRestoreJob(items);

                // The restore engine sends its progress on the restore pipe.
                if (mRestorePipe == null)
                {
                    mRestorePipe = new PipeClient(PipeAccess.Restore, Logging.LogFile.Restore);
                    mRestorePipe.MessageFromServer += ProgressMessageReceived;
                }
                mRestorePipe.Connect();

                PipeServer.MessageStruct message = new PipeServer.MessageStruct();
                message.id = PipeServer.MessageFlag.RestoreData;
                MainWindow.Instance.mServicePipe.SendMessage(message);
                MainWindow.Instance.mAppLog.LogText("StatusProgress.RestoreClick: SendMessage=RestoreData");
            }
            catch (Exception ex)
            {
                mRestoreRunning = false;
                MainWindow.Instance.mAppLog.LogError("RestoreClick: Exception error=" + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The service's scan totals, "files folders bytes".
        /// </summary>
        public void ScanCompleted(string totals)
        {
            if (!mRestoreRunning)
                return;
            try
            {
                string[] parts = totals.Split(' ');
                mByteTotal = Convert.ToUInt64(parts[2]);
                pbRestore.IsIndeterminate = false;
                tbStatus.Text = "Restoring " + Convert.ToUInt64(parts[0]).ToString("###,##0") + " files, " + mByteTotal.ToFileSize(2) + "...";
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("ScanCompleted: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// The service has run the restore job.
        /// </summary>
        public void RestoreCompleted()
        {
            if (!mRestoreRunning)
                return;
            mRestoreRunning = false;
            pbRestore.IsIndeterminate = false;
            pbRestore.Value = 100;
            tbStatus.Foreground = new SolidColorBrush(Colors.Green);
            tbStatus.Text = "Restore completed.";
            mResetNeeded = true;
            RestoreItemChecked();
        }

        /// <summary>
        /// restorerunning: the file being restored and the totals so far.
        /// </summary>
        private void ProgressMessageReceived(byte[] message)
        {
            try
            {
                int size = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
                IntPtr ip = Marshal.AllocHGlobal(size);
                Marshal.Copy(message, 0, ip, Math.Min(size, message.Length));
                PipeServer.ProgressStruct progress = (PipeServer.ProgressStruct)Marshal.PtrToStructure(ip, typeof(PipeServer.ProgressStruct));
                Marshal.FreeHGlobal(ip);

                if (progress.id != PipeServer.MessageFlag.restorerunning)
                    return;

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate ()
                {
                    if (!mRestoreRunning)
                        return;
                    if (mByteTotal > 0)
                        pbRestore.Value = Math.Min(100, progress.bytesBackedup * 100 / mByteTotal);
                    tbStatus.Text = progress.filesBackedup.ToString("###,##0") + " files, " + progress.bytesBackedup.ToFileSize(2) + " restored\n" + progress.filename;
                });
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("ProgressMessageReceived: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// One job item per checked folder (a source ending in '\') and per checked file of a
        /// partly checked folder, each with its destination: the folder picked in the destination
        /// tree, or the folder it was backed up from.
        /// </summary>
        private List<BackupJobItem> GetRestoreItems()
        {
            List<BackupJobItem> items = new List<BackupJobItem>();
            if (DirectorySelectorController.mRootItem != null)
            {
                foreach (DirectoryDisplayItem root in DirectorySelectorController.mRootItem)
                    AddRestoreItems(root, items);
            }
            return items;
        }

        private void AddRestoreItems(DirectoryDisplayItem node, List<BackupJobItem> items)
        {
            if (node == null || node.mIsDummy == true || node.IsChecked == false || node.ChildItems == null)
                return;

            bool isFolder = node.IsFolder || node.IsTarget || node.IsVersion;
            if (isFolder && node.Path != null && node.IsChecked == true)
            {
                string folder = node.Path.TrimEnd('\\');
                if (!node.IsCloudPath && string.IsNullOrEmpty(TargetRootView.Controller?.TargetPath) && AddOriginalContents(folder, items))
                    return;
                string source = node.IsCloudPath ? "\\" + node.CloudId + "\\" + (string)node.mObj : folder + "\\";
                items.Add(BackupJobItem.CreateJobItem(source, GetDestination(folder)));
                return;
            }

            if (isFolder && node.Path != null)
            {
                foreach (FileDisplayItem file in node.mSelectedFiles.Values)
                {
                    string path = node.Path.TrimEnd('\\') + "\\" + file.Name;
                    string destination = GetDestination(path);
                    items.Add(node.IsCloudPath ? BackupJobItem.CreateJobItem(file.ID, destination + file.Name) : BackupJobItem.CreateJobItem(path, destination));
                }
            }

            foreach (DirectoryDisplayItem child in node.ChildItems)
                AddRestoreItems(child, items);
        }

        /// <summary>
        /// Restored to where they came from, a version folder and its drive folders ("...\C", which
        /// was "C:\") give their contents, each to its original folder: the restore engine puts a
        /// folder below the destination under its own name. False for any other folder.
        /// </summary>
        private bool AddOriginalContents(string folder, List<BackupJobItem> items)
        {
            bool isVersion = false;
            string original = BackupUtil.RemoveVersionFolder(folder, ref isVersion);
            if (!isVersion || (original != folder && original.Length > 3))
                return false;

            try
            {
                var info = new Alphaleonis.Win32.Filesystem.DirectoryInfo(folder);
                foreach (var dir in info.EnumerateDirectories())
                {
                    if (original == folder)
                        AddOriginalContents(dir.FullName, items);
                    else
                        items.Add(BackupJobItem.CreateJobItem(dir.FullName + "\\", original));
                }
                if (original != folder)
                {
                    foreach (var file in info.EnumerateFiles())
                        items.Add(BackupJobItem.CreateJobItem(file.FullName, original));
                }
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("AddOriginalContents: Exception error=" + ex.Message + " folder=" + folder);
            }
            return true;
        }

        /// <summary>
        /// The destination folder, ending in '\': the picked one, or the parent folder of the
        /// original path of source (its backup version folder taken out).
        /// </summary>
        private string GetDestination(string source)
        {
            string target = TargetRootView.Controller?.TargetPath;
            if (string.IsNullOrEmpty(target))
            {
                bool isVersion = false;
                string original = BackupUtil.RemoveVersionFolder(source, ref isVersion);
                target = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(original) ?? original;
            }
            return target.EndsWith("\\") ? target : target + "\\";
        }
    }
}
