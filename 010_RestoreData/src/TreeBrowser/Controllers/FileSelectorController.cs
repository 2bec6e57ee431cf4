/*
 * Shows the files of the folder picked in the directory tree and keeps their check marks in step
 * with the folders' check state. Mediator messages drive it: directoryChanged swaps the displayed
 * folder and loads its files, while folderChecked and folderUnchecked reset a folder's selection
 * and reload the list when the visible folder is affected. LoadFiles picks a cloud or local
 * listing, marks each file against the folder's mSelectedFiles set and, when asked, publishes the
 * list as DataSource. A click on a row puts a status panel for that file in the main window's
 * dock, and a double click also opens the file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using RestoreData.TreeBrowser.Model;
using BackupUtilities.Shared;
using RestoreData.TreeBrowser.Views;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Controllers
{
    public class FileSelectorController : BaseController
    {
        /// <summary>
        /// Bound list of the displayed folder's files. Null gives an empty view.
        /// </summary>
        private IList<FileDisplayItem> dataSource = new List<FileDisplayItem>();
        public IList<FileDisplayItem> DataSource
        {
            get { return dataSource;}
            set { dataSource = value;
                OnPropertyChanged("DataSource");
            }
        }
        /// <summary>
        /// The folder whose files are shown. Its mIsDisplayed flag records that its list is already
        /// loaded, so a repeated directoryChanged for the same path does not reload it.
        /// </summary>
        private DirectoryDisplayItem ddiCurrentItem;
        /// <summary>
        /// Static, so it holds the count from the last published list across all instances.
        /// </summary>
        public static int mFileCount;

        public FileSelectorController()
        {
            Mediator.Register(this, new string[] { "directoryChanged", "folderChecked", "folderUnchecked" });
        }
        
        /// <summary>
        /// The try covers only reading the click and scheduling the work. The delegate runs later
        /// at ApplicationIdle priority, outside the try. An event that is not a
        /// MouseButtonEventArgs ends in the catch.
        /// </summary>
        public void MouseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                int index = ((ListView)sender).SelectedIndex;
                System.Windows.Input.MouseButtonEventArgs clicka = e as System.Windows.Input.MouseButtonEventArgs;
                int clicked = clicka.ClickCount;

                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (System.Threading.ThreadStart)delegate()
                {
                    if (((ListView)sender).SelectedItem != null)
                    {
                        if (DirectorySelectorController.mSelectedTreeItem.Path != null)
                        {
                            // The file path joins the tree's selected folder and the row name, for
                            // example "D:\Docs" and "a.txt" give "D:\Docs\a.txt".
                            DirectorySelectorController.mCurrentControl = new
                                StatusFile((FileDisplayItem)((ListView)sender).SelectedItem,
                                  DirectorySelectorController.mSelectedTreeItem.Path + "\\" + ((FileDisplayItem)((ListView)sender).SelectedItem).Name);
                            if (DirectorySelectorController.mCurrentControl != null)
                            {
                                // The dock holds one panel, as in SetStatusWindow.
                                if (MainWindow.Instance.gridControlDock.Children.Count > 0)
                                    MainWindow.Instance.gridControlDock.Children.RemoveAt(0);
                                MainWindow.Instance.gridControlDock.Children.Add(DirectorySelectorController.mCurrentControl);
                                // ClickCount was captured when the event fired, so a double click
                                // opens the file right after its panel is shown.
                                if (clicked == 2) ((StatusFile)DirectorySelectorController.mCurrentControl).OpenFile(false);
                            }
                        }
                    }
                });
            }
            catch (Exception ex) { MainWindow.Instance.mAppLog.LogError("ItemSelected: Exception error=" + ex.Message); }
        }

        public override void MessageNotification(string message, object args)
        {
           if(message == "folderChecked" || message == "folderUnchecked")
            {
                var dit = args as DirectoryDisplayItem;
                
                // The toggled folder's remembered selection is reset before any reload.
                dit.mSelectedFiles.Clear();
                // Files are reloaded only when the toggled folder has the same library kind as the
                // displayed one. Otherwise a checked folder that does not affect the view gets its
                // files loaded into its selection only, with changeContext false, so the visible
                // list is untouched.
                if (ddiCurrentItem != null && dit.IsLibraryItem == ddiCurrentItem.IsLibraryItem && ddiCurrentItem.Path != null)
                {
                    // A root-level folder, or the displayed folder being the toggled folder or
                    // lying inside it, means the visible list is affected and must be
                    // reloaded.
                    if (dit.IsRootLevel || ddiCurrentItem.Path == dit.Path
                        || ddiCurrentItem.Path.StartsWith(dit.Path.TrimEnd('\\') + "\\", StringComparison.Ordinal))
                    {
                        // Clearing first means an uncheck leaves every file unchecked, because
                        // false is passed below. A check passes true, which re-adds and checks
                        // every file.
                        ddiCurrentItem.mSelectedFiles.Clear();
                        this.DataSource = null;
                  
                        LoadFiles(ddiCurrentItem,  (message == "folderChecked"), true);
                    }
                    else if((message == "folderChecked")) LoadFiles(dit, true, false);
                }
            }
            else if (message == "directoryChanged")
            {
                if (args != null)
                {
                    // On the first directoryChanged the flag is cleared so that the folder loads
                    // below.
                    if (ddiCurrentItem == null)
                    {
                        ddiCurrentItem = args as DirectoryDisplayItem;
                        ddiCurrentItem.mIsDisplayed = false;
                    }
                    else if(ddiCurrentItem.Path != (args as DirectoryDisplayItem).Path)
                    {
                        // The old folder is marked undisplayed so that returning to it later
                        // reloads it.
                        ddiCurrentItem.mIsDisplayed = false;
                        ddiCurrentItem = args as DirectoryDisplayItem;
                    }
                    if (ddiCurrentItem.mIsDisplayed == false)
                    {
                        if (ddiCurrentItem.IsEnabled == true)
                        {
                            ddiCurrentItem.mIsDisplayed = true;
                            // The list is emptied first. If loading finds nothing, it stays empty.
                            DataSource = null;
                            // A target node with no children shows no files. Otherwise the
                            // folder's tri-state check decides how its files are marked.
                            if (ddiCurrentItem.IsTarget && ddiCurrentItem.ChildItems.Count == 0)  DataSource = null;
                            else LoadFiles(ddiCurrentItem, ddiCurrentItem.IsChecked, true);
                        }
                        else DataSource = null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Chooses between the cloud and the local listing. Both mark files by the same rules.
        /// </summary>
        private void LoadFiles(DirectoryDisplayItem dir, bool? parentChecked, bool changeContext)
        {
            if(dir.IsCloudPath) LoadCloudFiles(dir, parentChecked, changeContext);
            else LoadLocalFiles(dir, parentChecked, changeContext);
        }

        private void LoadCloudFiles(DirectoryDisplayItem dir, bool? parentChecked, bool changeContext)
        {
            if (dir != null && dir.Path != null)
            {
                if (dir.IsTarget || dir.IsFolder)
                {
                    IList<FileDisplayItem> dirItems = new List<FileDisplayItem>();

                    var tempFileList = FileSystemDataService.GetCloudFiles(dir, SqlItemQueue.CloudDriveDataTypes.CloudFiles);
                    if (tempFileList != null)
                    {
                        foreach (FileDisplayItem tmp in tempFileList)
                        {
                            // With true, every file is added to mSelectedFiles and checked, and
                            // the Contains test keeps each name added once. With null, only files
                            // already in the set are checked. With false, none are checked here.
                            // For example, null with a set holding "a.txt" and files "a.txt" and
                            // "b.txt" checks only "a.txt".
                            if (parentChecked == true)
                            {
                                if (!dir.mSelectedFiles.Contains(tmp.Name))
                                    dir.mSelectedFiles.Add(tmp.Name, tmp);
                                tmp.IsChecked = true;
                            }
                            else if (dir.mSelectedFiles.Contains(tmp.Name))
                            {
                                if (parentChecked != false) tmp.IsChecked = true;
                            }
                            dirItems.Add(tmp);
                        }
                        // With changeContext false the listing only fills the selection set.
                        // Nothing is shown and neither count changes.
                        if (changeContext)
                        {
                            DataSource = dirItems;
                            // mDirFiles records this folder's file count alongside the static
                            // total.
                            mFileCount = DataSource.Count;
                            dir.mDirFiles = mFileCount;
                        }
                    }
                }
            }
        }

        private void LoadLocalFiles(DirectoryDisplayItem dir, bool? parentChecked, bool changeContext)
        {
            if (dir != null && dir.Path != null)
            {
                if (dir.IsTarget || dir.IsFolder)
                {
                    IList<FileDisplayItem> dirItems = new List<FileDisplayItem>();

                    // The listing is requested with a trailing separator, for example "C:\Data"
                    // gives "C:\Data\".
                    var tempFileList = FileSystemDataService.GetChildFiles(dir.Path + "\\");
                    if (tempFileList != null)
                    {
                        foreach (FileDisplayItem tmp in tempFileList)
                        {
                            // Same marking rules as the cloud listing.
                            if (parentChecked == true)
                            {
                                if (!dir.mSelectedFiles.Contains(tmp.Name))
                                    dir.mSelectedFiles.Add(tmp.Name, tmp);
                                tmp.IsChecked = true;
                            }
                            else if (dir.mSelectedFiles.Contains(tmp.Name))
                            {
                                if (parentChecked != false) tmp.IsChecked = true;
                            }
                            dirItems.Add(tmp);
                        }
                        if (changeContext)
                        {
                            DataSource = dirItems;
                            mFileCount = DataSource.Count;
                            dir.mDirFiles = mFileCount;
                        }
                    }
                }
            }
        }
    }

    public class FileDisplayItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public long FileSize { get; set; }
        public DateTime Date { get; set; }
        private bool? mIsChecked = false;
      
        public bool? IsChecked
        {
            get
            {
                return mIsChecked;
            }
            set
            {
                // Only an actual change raises IsChecked, so marking an already checked file sends
                // no notification.
                if (value == mIsChecked)
                    return;
                mIsChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        private void OnPropertyChanged(string prop)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    
    }
}
