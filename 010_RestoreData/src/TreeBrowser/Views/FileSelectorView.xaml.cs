using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using RestoreData.TreeBrowser.Controllers;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// The files of the folder selected in the job tree (FileSelectorController.DataSource), with
    /// check boxes; a click shows the file's versions, a double click opens it.
    /// </summary>
    public partial class FileSelectorView : UserControl
    {
        public FileSelectorController Controller { get; set; }

        public FileSelectorView()
        {
            Controller = new FileSelectorController();
            this.DataContext = Controller;
            InitializeComponent();

            lvFiles.AddHandler(ListView.PreviewMouseLeftButtonDownEvent, new RoutedEventHandler(Controller.MouseClick), true);
        }

        private void FileCheckBox_Click(object sender, RoutedEventArgs e)
        {
            FileDisplayItem item = ((FrameworkElement)sender).DataContext as FileDisplayItem;
            if (item != null)
                Mediator.NotifyColleagues("fileItemChecked", item);
        }
    }
}
