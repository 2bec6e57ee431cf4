using System;
using System.Windows;
using BackupUtilities;
using BackupSettings.Resources;
using BackupSettings.Shared;
using BackupSettings.TreeBrowser;
using BackupSettings.TreeBrowser.Controllers;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// Shown when the source data does not fit the target. It has the source scanned (once), then,
    /// when prompting, tells how much must be left out, lets the user choose the folders to leave
    /// out, and asks to go on (true) or go back (false).
    /// Without prompting it closes with true once the scan is done.
    /// </summary>
    public partial class ExclusionScanning : Window
    {
        private readonly bool mPrompt;

        public ExclusionScanning(bool prompt)
        {
            mPrompt = prompt;
            InitializeComponent();
            Title = global::Shared.SkinSettingsAccess.ProductName;
            btnContinue.Content = AppStrings.Button_OK;
        }

        /// <summary>
        /// Fills the message from the scan totals.
        /// </summary>
        public void ConfigureScreen()
        {
            ScanningForDataExclusion scan = ScanningForDataExclusion.Inst;
            tbMessage.Text = AppStrings.Ssd_MsgTargetWontFit + Environment.NewLine + Environment.NewLine +
                "Source data: " + scan.mSourceDataTotal.ToFileSize() + Environment.NewLine +
                "Target capacity: " + scan.mTargetCapacity.ToFileSize() + Environment.NewLine +
                "Data to leave out: " + scan.mExclusionTotal.ToFileSize();
        }

        /// <summary>
        /// The folder tree of the source drives (FolderList): the folders checked there are left
        /// out. Its tree is the only Mediator table while it is open, and it is kept for the next
        /// opening; the job browser's tab mode is restored after it.
        /// </summary>
        private void btnFolders_Click(object sender, RoutedEventArgs e)
        {
            bool isTabs = DirectorySelectorController.mIsTabs;
            Mediator.Clean();
            DirectorySelectorController.mIsTabs = false;
            DirectorySelectorController.mFullTree = true;
            DirectorySelectorController.mPublicJobBrowser = false;
            FolderList.mReset = true;
            FolderList.Inst.Owner = this;
            FolderList.Inst.ShowDialog();
            DirectorySelectorController.mIsTabs = isTabs;
            ConfigureScreen();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void ExclusionScanning_Loaded(object sender, RoutedEventArgs e)
        {
            // The scan builds the folder buckets once; later calls reuse them.
            if (ScanningForDataExclusion.Inst.mFolderBuckets.Count == 0)
            {
                ScanningLauncher launcher = new ScanningLauncher { Owner = this };
                launcher.ShowDialog();
                ConfigureScreen();
            }

            if (!mPrompt)
            {
                DialogResult = true;
            }
        }
    }
}
