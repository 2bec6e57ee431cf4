using System.Windows.Media;
#if !RESTOREDATA
using BackupSettings.TreeBrowser.Controllers;
#endif

namespace RestoreData.TreeBrowser.Controllers
{
    /// <summary>
    /// A node in the restore-destination tree, adding node type, expansion state and icon to the
    /// directory item.
    /// </summary>
    public class TargetDisplayItem : DirectoryDisplayItem, System.ComponentModel.INotifyPropertyChanged
    {
        public TargetDisplayItem(bool rootItem) : base(rootItem)
        {

        }
        private ImageSource _folderIcon;
        public FolderViewModel.BrowserNodeType NodeType { get; set; }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                // Only an actual change raises a notification. FolderIcon, by contrast, notifies
                // on every set.
                if (value == _isExpanded) return;
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        public ImageSource FolderIcon
        {
            get { return _folderIcon; }
            set
            {
                _folderIcon = value;
                OnPropertyChanged("FolderIcon");
            }
        }
    }
}
