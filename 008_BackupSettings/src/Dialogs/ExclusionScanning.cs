using System;
using System.Windows;
using System.Windows.Controls;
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
    public class ExclusionScanning : Window
    {
        private readonly bool mPrompt;
        private readonly TextBlock mMessage;
        private readonly Button mContinue;

        public ExclusionScanning(bool prompt)
        {
            mPrompt = prompt;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Title = global::Shared.SkinSettingsAccess.ProductName;

            mMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 450, Margin = new Thickness(0, 0, 0, 15) };
            mContinue = new Button { Content = AppStrings.Button_OK, MinWidth = 75, IsDefault = true };
            Button cancel = new Button { Content = "Cancel", MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsCancel = true };
            Button folders = new Button { Content = "Choose Folders...", MinWidth = 75, Margin = new Thickness(0, 0, 5, 0) };
            mContinue.Click += (s, e) => DialogResult = true;
            cancel.Click += (s, e) => DialogResult = false;
            folders.Click += (s, e) => ChooseFolders();

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(folders);
            buttons.Children.Add(mContinue);
            buttons.Children.Add(cancel);
            StackPanel panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(mMessage);
            panel.Children.Add(buttons);
            Content = panel;

            Loaded += ExclusionScanning_Loaded;
        }

        /// <summary>
        /// Fills the message from the scan totals.
        /// </summary>
        public void ConfigureScreen()
        {
            ScanningForDataExclusion scan = ScanningForDataExclusion.Inst;
            mMessage.Text = AppStrings.Ssd_MsgTargetWontFit + Environment.NewLine + Environment.NewLine +
                "Source data: " + scan.mSourceDataTotal.ToFileSize() + Environment.NewLine +
                "Target capacity: " + scan.mTargetCapacity.ToFileSize() + Environment.NewLine +
                "Data to leave out: " + scan.mExclusionTotal.ToFileSize();
        }

        /// <summary>
        /// The folder tree of the source drives (FolderList): the folders checked there are left
        /// out. Its tree is the only Mediator table while it is open, and it is kept for the next
        /// opening; the job browser's tab mode is restored after it.
        /// </summary>
        private void ChooseFolders()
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
