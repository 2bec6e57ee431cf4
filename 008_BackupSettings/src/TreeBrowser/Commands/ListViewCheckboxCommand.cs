/*
 * Forwards a list-view checkbox click to the mediator as a "fileItemChecked" message carrying the
 * clicked file item; always executable.
 */
namespace BackupSettings.TreeBrowser.Commands
{
    public class ListViewCheckboxCommand : CommandBase<ListViewCheckboxCommand>
    {
        public override void Execute (object parameter)
        {
            // forward
            Mediator.NotifyColleagues("fileItemChecked", parameter as TreeBrowser.Controllers.FileDisplayItem);
        }

        public override bool CanExecute (object parameter)
        {
            return true;
        }
    }
}
