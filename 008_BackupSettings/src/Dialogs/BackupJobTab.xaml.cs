using System.Windows;
using System.Windows.Controls;
using BackupSettings.Resources;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// One tab of the job browser: the source folders, the files of the selected folder, the
    /// target list and the target's folders, each shown from its controller in the JobTab.
    /// </summary>
    public partial class BackupJobTab : UserControl
    {
        private BackupJobBrowser.JobTab mJobTab;

        public BackupJobTab(BackupJobBrowser.JobTab jobTab)
        {
            mJobTab = jobTab;
            InitializeComponent();
            DataContext = jobTab.TargetTree;
            tvSource.DataContext = jobTab.Source;
            lvFiles.DataContext = jobTab.Files;
            tbSource.Text = AppStrings.ItemBrowser_NodeSource;
            tbTargets.Text = AppStrings.App_Transfer;

            // Targets; the list is rebuilt by the controller when a device comes or goes.
            lbTargets.ItemsSource = jobTab.Targets.mBackupTargets;
            jobTab.Targets.DeviceConnectedRoutine += () => lbTargets.ItemsSource = jobTab.Targets.mBackupTargets;

            // The new folder takes the name typed in the box, under the selected folder.
            jobTab.TargetTree.mCreateFolderCallback = tdi => jobTab.TargetTree.MessageNotification("createTargetRootFolder", tbxNewFolder.Text);
            // An edited job's target folder is shown as the tab's target path.
            jobTab.TargetTree.mExpandTargetPathCallback = (target, tabCount) => jobTab.TargetTree.TargetPath = target;
        }

        // The trees' selection and expansion go to their controllers
        private void tvSource_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            mJobTab.Source.ItemSelected(sender, e);
        }

        private void tvSource_Expanded(object sender, RoutedEventArgs e)
        {
            mJobTab.Source.ItemExpanded(sender, e);
        }

        private void tvTarget_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            mJobTab.TargetTree.ItemSelected(sender, e);
        }

        private void tvTarget_Expanded(object sender, RoutedEventArgs e)
        {
            mJobTab.TargetTree.ItemExpanded(sender, e);
        }
    }
}
