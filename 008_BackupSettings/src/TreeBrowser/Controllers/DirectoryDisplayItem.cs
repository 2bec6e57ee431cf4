using BackupSettings.Shared;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BackupUtilities;

using static BackupSettings.Shared.ScanningForDataExclusion;

namespace BackupSettings.TreeBrowser.Controllers
{
    // Directory item that displays the list of files contained in a directory. This class is also used for the root items on the first
    // screen of the BackupOnLoad dialog when the user has enabled Office Libraries and User Data Folder options.

    public class DirectoryDisplayItem : INotifyPropertyChanged
    {
        private const string DummyItem = "Dummy";

        private bool mIsRootItem;
        private bool mIsLibraryItem;
        /// <summary>
        /// Shared by all items. It holds the size of the last change, set just before a check
        /// change, so each ancestor's VerifyCheckState can move its own bucket by the same amount.
        /// </summary>
        public static ulong mSelChildSize = 0;
        private static ScanningForDataExclusion mDe = ScanningForDataExclusion.Inst;
        /// <summary>
        /// Shared direction of that change: true adds mSelChildSize to the ancestors' buckets,
        /// false subtracts it.
        /// </summary>
        private static bool mCheckOfLeaf = false;

        private bool? mIsChecked = false;
        private bool? mIsEnabled = true;
        private bool? mIsCollapsed = false;
        public bool? mIsDummy = false;
        public DirectoryDisplayItem mParent;

        public IDictionary mSelectedFiles = new Dictionary<string, FileDisplayItem>();
        public int mDirFiles;
        public bool? mIsDisplayed = false;

        /// <summary>
        /// Fixed when the item is created. With no folder buckets loaded this is the job browser,
        /// and all size bookkeeping is skipped.
        /// </summary>
        private bool mIsJobBrowser = mDe.mFolderBuckets.Count == 0;

        #region Constructors

        /// <summary>
        /// Constructor that is invoked to instantiate the directory display item.
        /// </summary>
        /// <param name="rootItem">Indicates if this tree view item is at the root level.</param>
        /// <param name="libraryItem">Indicates if this item is an Office Libraries or User Data Folder item.</param>
        public DirectoryDisplayItem(bool rootItem, bool libraryItem)
        {
            IsLibraryItem = libraryItem;
            Initialize(rootItem);
        }

        public DirectoryDisplayItem(bool rootItem)
        {
            Initialize(rootItem);
        }

        /// <summary>
        /// Creates the child item list holding a single dummy item so that the tree view displays an expand button.
        /// </summary>
        /// <param name="rootItem"></param>
        private void Initialize(bool rootItem)
        {
            ChildItems = new ObservableCollection<DirectoryDisplayItem>();
            DirectoryDisplayItem item = CreateDummy();
            // Both values are false at this point, so the setter returns at once. It never reaches
            // the bucket lookup, which would throw on the dummy's null Path.
            item.IsChecked = IsChecked;
            // The check logic skips children by this flag.
            item.mIsDummy = true;
            ChildItems.Add(item);
            ContainsDummyItems = true;
            IsRootLevel = rootItem;
            IsChecked = false;
            // Copied once; later changes to the setting do not reach existing items.
            this.FontType = MainWindowBindingSettings.Instance.FontType;
        }

        private DirectoryDisplayItem(string dummyElementName)
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Zero in the job browser, 55 otherwise.
        /// </summary>
        public int ColumnWidth { get { return mIsJobBrowser ? 0 : 55; } }

        public bool ContainsDummyItems { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public System.Collections.IEnumerable GetSelectedFiles()
        {
            foreach (DictionaryEntry item in mSelectedFiles)
            {
                // Every value in mSelectedFiles must be a FileDisplayItem, or this cast throws.
                yield return (FileDisplayItem) item.Value;
            }
        }

        public ObservableCollection<DirectoryDisplayItem> ChildItems { get; private set; }

        public FileAttributes Attrib { get; set; }

        /// <summary>
        /// Set on a folder below a backup version, whose hidden system folders are listed too. The
        /// target tree (TargetRootController) reads it; the job browser never sets it.
        /// </summary>
        public bool IsParentVer { get; set; }

        public bool IsRootLevel
        {
            get { return mIsRootItem; }
            set
            {
                if (value == mIsRootItem)
                    return;

                mIsRootItem = value;
                OnPropertyChanged("IsRootLevel");
            }
        }

        public bool IsLibraryItem
        {
            get { return mIsLibraryItem; }
            set
            {
                if (value == mIsLibraryItem)
                    return;

                mIsLibraryItem = value;
                OnPropertyChanged("IsLibraryItem");
            }
        }

        public bool? IsEnabled
        {
            get
            {
                return mIsEnabled;
            }
            set
            {
                if (value == mIsEnabled)
                    return;

                mIsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        public bool? IsCollapsed
        {
            get { return mIsCollapsed; }
            set
            {
                if (value == mIsCollapsed)
                    return;

                mIsCollapsed = value;
                OnPropertyChanged("IsCollapsed");
            }
        }

        public int FontType { get; set; }

        /// <summary>
        /// Handler that is invoked when the user checks or unchecks a file in the tree box. We convert the check state into a bool value and
        /// assign it to the proper status element to this instance of the class. 
        /// </summary>
        /// <param name="check"></param>
        public void FileChecked(bool? check, bool add, ulong filesize)
        {
            // Bucket keys are the upper-cased path plus a backslash, so "C:\Users\Docs" uses
            // "C:\USERS\DOCS\", and that bucket must exist. The sizes are unsigned, so each
            // removal must match an earlier addition of the same file size.
            if (!mIsJobBrowser)
            {
                if (add)
                {
                    (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected += filesize;
                    mDe.mSelectedTotal += filesize;
                    mSelChildSize = filesize;

                    if (Logging.IsDetailedLogging)
                        MainWindow.mAppLog.LogText("FileChecked: mFolderBuckets=" + this.Path + "\\ mSelChildSize Added=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                }
                else
                {
                    (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected -= filesize;
                    mDe.mSelectedTotal -= filesize;
                    mSelChildSize = filesize;

                    if (Logging.IsDetailedLogging)
                        MainWindow.mAppLog.LogText("FileChecked: mFolderBuckets=" + this.Path + "\\ mSelChildSize Removed=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                }
            }

            // The folder's own state changes only when no subfolder disagrees. Unchecking stops if
            // any child is still checked; checking stops if any real child is unchecked. The size
            // bookkeeping above has already been applied when either return is taken, and each
            // return passes the size on to the ancestors' buckets.
            if (check.HasValue)
            {
                for (int i = 0; i < this.ChildItems.Count; i++)
                {
                    if (this.ChildItems[i].IsChecked == true && check == false)
                    {
                        AddSizeToAncestors(@add, filesize);
                        return;
                    }
                    if (this.ChildItems[i].mIsDummy == false)
                    {
                        if (this.ChildItems[i].IsChecked == false && check == true)
                        {
                            AddSizeToAncestors(@add, filesize);
                            return;
                        }
                    }
                }
            }

            // Now perform the check or uncheck operation

            mCheckOfLeaf = @add;
            Mouse.OverrideCursor = Cursors.Wait;
            // A checked file never makes the folder fully checked here; the folder becomes
            // indeterminate and its parents are verified. Children are left alone.
            SetIsChecked(check == false ? (bool?) false : (bool?) null, false, true);
            Mouse.OverrideCursor = null;
        }

        public bool? IsChecked
        {
            get { return mIsChecked; }
            set
            {
                if (value == mIsChecked)
                    return;
                
                Mouse.OverrideCursor = Cursors.Wait;
                // Null counts as a removal, just like false.
                mCheckOfLeaf = value == true ? true : false;

                try
                {
                    if (!mIsJobBrowser)
                    {
                        // Unchecking, or setting null, zeroes the bucket and carries what was
                        // selected in it. For example, a folder with 300 of 1,000 selected lowers
                        // mSelectedTotal by 300. Checking sets the bucket to the folder's full
                        // Size and adds only the part not yet selected, 700 in that example.
                        // mSelectedTotal is left alone while an expand is in process.
                        if (value != true)
                        {
                            ulong selected = (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected;
                            (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected = 0;
                            mSelChildSize = selected;
                            if (DirectorySelectorController.mExpandInProcess == false)
                                mDe.mSelectedTotal -= selected;

                            if (Logging.IsDetailedLogging)
                                MainWindow.mAppLog.LogText("IsChecked: mFolderBuckets=" + this.Path + "\\ mSelChildSize Removed=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                        }
                        else
                        {
                            ulong size = (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).Size;
                            ulong added = size - (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected;
                            (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected = size;
                            mSelChildSize = added;
                            if (DirectorySelectorController.mExpandInProcess == false)
                                mDe.mSelectedTotal += added;

                            if (Logging.IsDetailedLogging)
                                MainWindow.mAppLog.LogText("IsChecked: mFolderBuckets=" + this.Path + "\\ mSelChildSize Added=" + mSelChildSize.ToString("n0") + " mSelectedTotal=" + mDe.mSelectedTotal.ToString("n0"));
                        }
                    }

                    // Children and parents are updated only after the bucket and mSelChildSize are
                    // set, because the parents' VerifyCheckState reads them.
                    SetIsChecked(value, true, true);
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogText("IsChecked: Exception=" + ex.Message);
                }
                // Runs even after a logged exception, since the catch does not rethrow.
                Mouse.OverrideCursor = null;
            }
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            try
            {
                // Writes the field directly, so this item's own bucket is not adjusted here.
                mIsChecked = value;

                // Null leaves the children as they are. Each child is updated with updateParent
                // false, so this item's parent is verified once at the end rather than once per
                // child.
                if (updateChildren && mIsChecked.HasValue)
                {
                    for (int i = 0; ChildItems != null && i < ChildItems.Count; i++)
                    {
                        if (ChildItems[i].mIsDummy == false)
                        {
                            ChildItems[i].SetIsChecked(mIsChecked, true, false);
                            // Disabled children keep their bucket value. mSelectedTotal is not
                            // touched here; the IsChecked setter has already moved the whole
                            // folder's size.
                            if (!mIsJobBrowser && ChildItems[i].mIsEnabled==true)
                            {
                                if (IsChecked == true)
                                {
                                    (mDe.mFolderBuckets[ChildItems[i].Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected = (mDe.mFolderBuckets[ChildItems[i].Path.ToUpper() + "\\"] as DictFolderBucket).Size;
                                }
                                else
                                {
                                    (mDe.mFolderBuckets[ChildItems[i].Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected = 0;
                                    if (ChildItems[i].mSelectedFiles.Count > 0)
                                    {
                                        Mediator.NotifyColleagues("folderUnchecked", ChildItems[i]);
                                    }
                                }
                            }
                        }
                    }
                }

                if (updateParent && mParent != null)
                {
                    // mSelChildSize and mCheckOfLeaf must already describe this change.
                    mParent.VerifyCheckState(mIsChecked);
                }
                OnPropertyChanged("IsChecked");
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogText("SetIsChecked: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// This method performs an absolute positive test between the current state and the newly added item's value.
        /// It will terminate as soon as possible to maximize the speed in the UI. 
        /// </summary>
        /// <param name="isCheckedChild"></param>
        private void VerifyCheckState(bool? isCheckedChild)
        {
            try
            {
                // Every ancestor moves its bucket by the same mSelChildSize, because a bucket
                // covers everything below it. Unchecking a folder of size 300 lowers its parent's
                // and its grandparent's SizeSelected by 300 each.
                if (!mIsJobBrowser)
                {
                    // Keep track of the total amount selected in this directory

                    if (!mCheckOfLeaf)
                    {
                        if (Logging.IsDetailedLogging)
                            MainWindow.mAppLog.LogText("VerifyCheckState: mFolderBuckets=" + this.Path + "\\ mSelChildSize=" + mSelChildSize.ToString("n0") + " SizeRemoved=" + (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected.ToString("n0"));
                        (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected -= mSelChildSize;
                    }
                    else
                    {
                        if (Logging.IsDetailedLogging)
                            MainWindow.mAppLog.LogText("VerifyCheckState: mFolderBuckets=" + this.Path + "\\ mSelChildSize=" + mSelChildSize.ToString("n0") + " SizeAdded=" + (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected.ToString("n0"));
                        (mDe.mFolderBuckets[Path.ToUpper() + "\\"] as DictFolderBucket).SizeSelected += mSelChildSize;
                    }
                }

                // verify if all of the sub directories are checked, unchecked, or mixed

                bool atLeastOneChildChecked = mSelectedFiles.Count > 0;
                // Any selected file in this directory counts as a checked child. The dummy entry
                // counts as an unchecked child.
                bool atLeastOneChildUnchecked = false;

                for (int i = 0; i < ChildItems.Count; i++)
                {
                    if (ChildItems[i].IsChecked == false)
                    {
                        atLeastOneChildUnchecked = true;
                    }
                    else if (ChildItems[i].IsChecked == true || ChildItems[i].IsChecked == null)
                    {
                        atLeastOneChildChecked = true;
                    }

                    // A mix ends the scan and makes this item indeterminate before moving further
                    // up.
                    if (atLeastOneChildChecked && atLeastOneChildUnchecked)
                    {
                        SetIsChecked(null, false, true);
                        return;
                    }
                }

                // assign in terms of what we found in the item and its children            

                bool? check = true;

                // True needs at least one selected file with all mDirFiles files selected, so a
                // directory with no selected files never becomes fully checked here. False needs
                // no checked children and no selected files.
                if (isCheckedChild == null)
                {
                    check = null;
                }
                else if (atLeastOneChildChecked && !atLeastOneChildUnchecked && mSelectedFiles.Count > 0 && mDirFiles ==  mSelectedFiles.Count)
                {
                    check = true;
                }
                else if (!atLeastOneChildChecked && atLeastOneChildUnchecked && mSelectedFiles.Count == 0)
                {
                    check = false;
                }
                else
                {
                    check = null;
                }

                // Continues up the tree, so the parent sees this item's new state.
                SetIsChecked(check, false, true);
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogText("VerifyCheckState: Exception=" + ex.Message);
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates the dummy item that is placed in the child item list.
        /// </summary>
        /// <returns></returns>
        private DirectoryDisplayItem CreateDummy()
        {
            return new DirectoryDisplayItem(DummyItem);
        }

        private void AddSizeToAncestors(bool add, ulong size)
        {
            if (mIsJobBrowser)
                return;
            for (DirectoryDisplayItem p = mParent; p != null; p = p.mParent)
            {
                DictFolderBucket bucket = mDe.mFolderBuckets[p.Path.ToUpper() + "\\"] as DictFolderBucket;
                if (add)
                    bucket.SizeSelected += size;
                else
                    bucket.SizeSelected -= size;
            }
        }

        public bool IsDummyItem(DirectoryDisplayItem item)
        {
            return item.Name == DummyItem;
        }

        protected void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        #endregion Methods

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion // INotifyPropertyChanged Members
    }
}
