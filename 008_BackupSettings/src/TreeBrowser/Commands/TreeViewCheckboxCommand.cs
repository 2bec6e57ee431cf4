/*
 * Turns a tree-view checkbox toggle into a mediator message about the folder item passed as the
 * command parameter, and is always executable.
 */
using Alphaleonis.Win32.Filesystem;
using BackupSettings.TreeBrowser.Controllers;
using System.Linq.Expressions;

namespace BackupSettings.TreeBrowser.Commands
{
    public class TreeViewCheckboxCommand : CommandBase<TreeViewCheckboxCommand>
    {
        public override void Execute (object parameter)
        {
            DirectoryDisplayItem item = parameter as DirectoryDisplayItem;

            // Only an IsChecked of exactly true sends "folderChecked"; any other value is reported
            // as "folderUnchecked", so listeners see every toggle as one of the two.
            if (item.IsChecked == true)
            {
                Mediator.NotifyColleagues("folderChecked", item);
            }
            else
            {
                Mediator.NotifyColleagues("folderUnchecked", item);
            }

        }//execute

        public override bool CanExecute (object parameter)
        {
            return true;
        }
    }
}
