using BackupSettings.Shared;
using BackupSettings.TreeBrowser.Controllers;
using RestoreData.TreeBrowser.Controllers;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace BackupSettings.TreeBrowser.Commands
{
    /// <summary>
    /// Hands the controller's current item to its create-folder callback. The parameter has to be a
    /// TargetRootController.
    /// </summary>
    public class TargetRootAddFolderCommand : CommandBase<TargetRootAddFolderCommand>
    {
        public override void Execute (object parameter)
        {
           var targetRootControllerObj = parameter as TargetRootController;

            // needs the curreent item obj to build a path off of
            targetRootControllerObj.mCreateFolderCallback(targetRootControllerObj.CurrentItem);

        }//execute

        public override bool CanExecute (object parameter)
        {
            // The command is always enabled.
            return true;
        }//canexec

    }//class
}//ns
