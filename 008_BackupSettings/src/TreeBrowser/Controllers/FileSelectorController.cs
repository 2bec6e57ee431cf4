using Alphaleonis.Win32.Filesystem;
using BackupSettings.Shared;
using BackupSettings.TreeBrowser.Commands;
using System;
using System.Collections.Generic;
using System.Linq;

using RestoreData.TreeBrowser.Controllers;

namespace BackupSettings.TreeBrowser.Controllers
{
    /// <summary>
    /// Listens on the mediator for folder navigation and folder check changes, and shows the files
    /// of the current folder. A file is shown checked when its name is already stored in that
    /// folder's mSelectedFiles.
    /// </summary>
    public class FileSelectorController : BaseController
    {
        public IList<FileDisplayItem> DataSource
        {
            get { return dataSource; }
            set
            {
                dataSource = value;
                OnPropertyChanged(nameof(DataSource));
            }
        }


        // local memory
        private IList<FileDisplayItem> dataSource = new List<FileDisplayItem>();
        private DirectoryDisplayItem ddiCurrentItem;      // need currnet item to tell if user has navigated to a different folder

        // number of files shown for the active folder
        public static int mFileCount;

        public FileSelectorController ()
        {
            // These three messages are the only ones MessageNotification acts on.
            Mediator.Register(this, "directoryChanged", "folderChecked", "folderUnchecked");

        }//ctor


        // switch on the string passed in
        public override void MessageNotification (string message, object args)
        {
            switch (message)
            {
                case "folderUnchecked":
                case "folderChecked":
                {
                    var tempddi = args as DirectoryDisplayItem;

                        // ALWAYS reset the active selected item to NULL whenever this event is called
                        // this is impt because we will clear the list box anyway below if we are viewing the same ddi that was checked.
                        tempddi.mSelectedFiles.Clear();

                    // if they both have the same isLibraryItem flag then they are the same other its checking drives folder and you are
                    // in library mode
                    if (ddiCurrentItem != null &&
                        tempddi.IsLibraryItem == ddiCurrentItem.IsLibraryItem)
                    {
                            // they are the same if this boolean flag is set instead of the name comparison
                        if (tempddi.IsRootLevel || ddiCurrentItem.Path == tempddi.Path ||
                            ddiCurrentItem.Path.StartsWith(tempddi.Path.TrimEnd('\\') + "\\", StringComparison.Ordinal))
                        {
                                // clear the active selecteditem so there is no duplicates in the selectedfiles list
                               ddiCurrentItem.mSelectedFiles.Clear();

                                // This branch is taken when the checked item is root level, is the
                                // shown folder, or is a parent folder of it. The shown folder is
                                // then reloaded so its files are checked or unchecked to match the
                                // message.
                                DataSource = null;
                                   
                                // call our loadfiles to display, but dont change the context so files dont show via binding cause 
                                    // we dont know if the user has checked the folder. 
                                    // also pass the folder bool to use so the add to the selected list because we cant tell from here
                                      LoadFiles(ddiCurrentItem, message == "folderChecked", true);

                                    return;
                        }
                        else if (message == "folderChecked")
                        {
                            // it must not be the same folder that is being checked so just load it and add it to third param for the 
                            // mselectedfiles list in the ddi
                            LoadFiles(tempddi, true, false);

                            // A checked folder that is not shown gets its files stored in
                            // mSelectedFiles. changeContext is false, so the visible list and
                            // counts stay as they are.
                            return;
                          }
                    }
                }
                    // Reached on an uncheck of a folder that is not shown, or before any folder is
                    // current. Clearing mSelectedFiles above is then the only effect.
                    break;

                    case "directoryChanged":
                    {
                        // A null argument leaves the current list as it is.
                        if (args != null) // acn be null we try to avoid the empty screen
                        {

                        // The first folder is marked not displayed so the load below runs for it.
                        if (ddiCurrentItem == null)      // if on first time through
                        {
                            ddiCurrentItem = args as DirectoryDisplayItem;
                            ddiCurrentItem.mIsDisplayed = false;  
                        }
                        else if (ddiCurrentItem != (args as DirectoryDisplayItem))
                        {
                            // The folder being left is marked not displayed so that coming back to
                            // it loads its files again.
                            ddiCurrentItem.mIsDisplayed = false;
                            ddiCurrentItem = args as DirectoryDisplayItem;
                        }


                        // Files load once per visit and only for enabled folders. A not yet
                        // displayed folder that is disabled gets an empty list instead.
                        if (ddiCurrentItem.mIsDisplayed == false && ddiCurrentItem.IsEnabled == true)
                        {
                            ddiCurrentItem.mIsDisplayed = true;

                            // clear any existing selected files so control refresh
                                DataSource = null;

                                // note: the active ddi wont have an entry in its mselectedfile list yet so the third param has to be true
                            // so it gets loaded into its array and getsselected below in loadfiles if the parent was checked

                            LoadFiles(ddiCurrentItem, ddiCurrentItem.IsChecked, true);

                            return;
                        }
                        else if (ddiCurrentItem.mIsDisplayed == false)
                                DataSource = null;

                        }
                    }
                        break;

            }//switch
        }


        // local helper
        void LoadFiles (DirectoryDisplayItem dir, bool? parentChecked, bool changeContext)
        {
            // note: these are legit paths and give of that red X error image in the file list view so filter them out
            if (dir.Path == ScanningForDataExclusion.Inst.LIBRARY_ICON || dir.Path == ScanningForDataExclusion.Inst.DRIVES_ICON)
                return;

            // sanity
            if (dir != null)
            {
                // parentChecked true adds every file to dir.mSelectedFiles, keyed by file name,
                // and checks it. Otherwise only files whose names are already stored are checked.
                IList<FileDisplayItem> files = new List<FileDisplayItem>();

                // get the files for the dispaly item
                // note: i cant support windows libraries with appending a file into the lib path ... because the returned files in the library 
                // are all external to the path so any file you would click on in this case would give file unauthorized access exception.
                var temp = FileSystemDataService.GetChildFiles(dir.Path + Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar);

                // A null result leaves DataSource as it was, which is null when the caller cleared
                // it.
                if (temp != null )
                {
                    // convert the pure data fileinfo type to a display ready file info type that has checkbox updated mvvm pattern support
                    IList<FileDisplayItem> convertedItems = temp.Select(x => new FileDisplayItem() { Info = x, IsChecked = false }).ToList();

                    foreach(var file in convertedItems)
                    {
                        // FileDisplayItem starts disabled, so every listed file must be enabled
                        // here.
                        file.IsEnabled = true;          // this is just to gray the text displayed not used for iscecked functionality

                        // FOR 1'ST TIME THROUGH WHEN A PARENT IS CHECKED (user clicks file after check)
                        if (parentChecked == true)
                        {
                                // ADD SANITY , if the file has the same name it cannot be re-added - no dupes possible - just check the box
                                if (!dir.mSelectedFiles.Contains(file.Info.Name))
                                dir.mSelectedFiles.Add(file.Info.Name, file);

                            // The box is checked even when the name was already stored, so
                            // reloading a checked folder never adds a name twice.
                            file.IsChecked = true;
                        }
                        else // hw CAN see these cause items are saved in the global list
                        {
                            // Matching is by file name only, within this one directory.
                            if (dir.mSelectedFiles.Contains(file.Info.Name))
                                 file.IsChecked = true;
                        }

                        files.Add(file);

                    }//foreach


                        // With changeContext false the built list is dropped, and only the
                        // mSelectedFiles changes remain.
                        if (changeContext)
                        {
                            DataSource = files;

                            // mFileCount is static and so shared by every instance. It holds the
                            // count of the last published load, which is also saved on the folder.
                            mFileCount = DataSource.Count;
                            dir.mDirFiles = mFileCount;

                    }//chaange cobntext

                }//if
                    
            }
        }

    }//FileSelectorController
}
