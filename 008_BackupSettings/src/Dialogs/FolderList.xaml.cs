/*
 * A draggable folder-browser window that is created once and reused. Its FolderPath property is
 * bound to the window itself and raises change notifications. On first access, the tree controller
 * is given SetFolderNameInStatusBar as its callback, so each folder the controller reports updates
 * FolderPath. Tree events are forwarded to the DirectorySelectorController resource named Folders,
 * and closing the window removes the directory browser's Mediator entry.
 */
using System;
using System.Windows;
using Alphaleonis.Win32.Network;
using System.Windows.Controls;
using System.ComponentModel;
using BackupSettings.Shared;
using BackupSettings.Controls;
using BackupSettings.TreeBrowser;
using BackupSettings.TreeBrowser.Controllers;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using BackupSettings.Resources;
using Shared;

namespace BackupSettings.Dialogs
{    
	public partial class FolderList : Window, INotifyPropertyChanged
	{
        private static FolderList mInst = null;
        /// <summary>
        /// Setting mReset to true makes the next read of Inst build a fresh window and rewire the
        /// callback. The flag is cleared at that point.
        /// </summary>
        public static bool mReset = false;
        // Singleton Inst
        public static FolderList Inst
        {
            get
            {
                if (mInst == null || mReset)
                {
                    mReset = false;
                    mInst = new FolderList();
                    mInst.InitializeComponent();
                    // Under the cloning-software PELBEDOR skin, only the OK button is restyled.
                    if (MainWindow.mBackupConfig.ConfigCloningSoftware && SkinSettingsAccess.IsPelbedorUi)
                    {
                        mInst.btnOK.Style = mInst.FindResource("PELBEDORButtonStyle") as Style;
                    }

                    mInst.DataContext = mInst;

                    mInst.Title = SkinSettingsAccess.ProductName;
                    // This reads Inst from inside its own getter. mInst is already set and mReset
                    // is already cleared, so the read returns the new window rather than building
                    // another.
                    DirectorySelectorController.mSetFolderPathNameCallback = Inst.SetFolderNameInStatusBar;
                }

                return mInst;
            }
        }

        // Closed Window
        public void Closed_FolderList(object sender, EventArgs e)
        {
            Mediator.RemoveInstance((int)Mediator.Instance.DIRECTORY_BROWSER);
        }

        private string _folderPath;
        public string FolderPath
        {
            get { return this._folderPath; }

            set
            {
                // Assigning the same path again raises no PropertyChanged event.
                if (value == this._folderPath) { return; }
                this._folderPath = value;
                this.OnPropertyChanged("FolderPath");
            }
        }

        private void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public void SetFolderNameInStatusBar(string pathName)
        {
            // The two marker values for the libraries and drives nodes are replaced with display
            // strings. Any other value is treated as a folder path and gets a trailing backslash,
            // so C:\Data shows as C:\Data\.
            if (pathName == ScanningForDataExclusion.Inst.LIBRARY_ICON)
            {
                FolderPath = AppStrings.Ssd_SpecLibraries;
                return;
            }
            else if (pathName == ScanningForDataExclusion.Inst.DRIVES_ICON)
            {
                FolderPath = AppStrings.ItemBrowser_NodeSource;
                return;
            }

            FolderPath = pathName + "\\";
        }

        // The tree's selection and expansion go to its controller
        private void tvFolders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            (FindResource("Folders") as DirectorySelectorController).ItemSelected(sender, e);
        }

        /// <summary>
        /// Expansion is forwarded the same way, so the controller can respond as each node opens.
        /// </summary>
        private void tvFolders_Expanded(object sender, RoutedEventArgs e)
        {
            (FindResource("Folders") as DirectorySelectorController).ItemExpanded(sender, e);
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove lets the user drag the borderless window by pressing anywhere on it.
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
    }
}
