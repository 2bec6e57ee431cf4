using RestoreData.TreeBrowser.Controllers;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// A backup set in the cloud store: its catalogue and the files and bytes it holds, shown as
    /// the cloud job's panel shows them.
    /// </summary>
    public class StatusCloudBackup : StatusCloud
    {
        public StatusCloudBackup(DirectoryDisplayItem node) : base(node)
        {
            tbCaption.Text = "Cloud backup set:";
        }
    }
}
