/*
 * Models one node of a restore tree for data binding: a job, version, VHD, drive, folder or cloud
 * backup. Each node holds nullable checkbox state, expand and select flags, and a dictionary of
 * selected files. Each real node starts with one dummy placeholder child in ChildItems. Checking a
 * node pushes the value down to its non-dummy children, then asks the mParent chain to recompute a
 * tri-state value from children and selected files. FileChecked is the entry point when file
 * selections under a node change, rather than the node's own checkbox.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using System;

namespace RestoreData.TreeBrowser.Controllers
{
    public class DirectoryDisplayItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Job kinds come first so that the NodeType constructor treats every value up to JobCloud,
        /// including NotSet (-1), as a root-level node.
        /// </summary>
        public enum NodeType
        {
            NotSet = -1,
            JobSystem,
            JobVhd,
            JobData,
            JobCloud,
            Version,
            VHD,
            Drive,
            Folder,
            CloudBackup,
        }
        /// <summary>
        /// Marker name that IsDummyItem compares against and that CreateDummy passes to the private
        /// constructor.
        /// </summary>
        const string DummyItem = "Dummy";

        public bool ContainsDummyItems { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string CloudId { get; set; }
        private NodeType mType = NodeType.NotSet;
        /// <summary>
        /// The setter raises PropertyChanged only on a real change. The NodeType constructor writes
        /// mType directly, so no notification is raised there.
        /// </summary>
        public NodeType Type
        {
            get { return mType; }
            set
            {
                if (value != mType)
                {
                    mType = value;
                    OnPropertyChanged("Type");
                }
            }
        }
        public bool IsSystemJob { get { return Type == NodeType.JobSystem; } }
        public bool IsVhdJob { get { return Type == NodeType.JobVhd; } }
        public bool IsDataJob { get { return Type == NodeType.JobData; } }
        public bool IsCloudJob { get { return Type == NodeType.JobCloud; } }
        public bool IsCloudBackup { get { return Type == NodeType.CloudBackup; } }
        public bool IsVersion { get { return Type == NodeType.Version; } }
        public bool IsVhd { get { return Type == NodeType.VHD; } }
        /// <summary>
        /// True for Drive nodes.
        /// </summary>
        public bool IsTarget{ get { return Type == NodeType.Drive; } }
        public bool IsFolder { get { return Type == NodeType.Folder; } }

        /// <summary>
        /// Lazily yields the values of mSelectedFiles. As with any Dictionary, changing the
        /// dictionary while iterating throws.
        /// </summary>
        public IEnumerable GetSelectedFiles()
        {
            foreach (DictionaryEntry entry in mSelectedFiles)
            {
                yield return ((FileDisplayItem)entry.Value);
            }
        }

        public FileAttributes Attrib { get; set; }

        private bool mIsRootItem = false;
        public bool IsRootLevel
        {
            get { return mIsRootItem; }
            set
            {
                if (value != mIsRootItem)
                {
                    mIsRootItem = value;
                    OnPropertyChanged("IsRootLevel");
                }
            }
        }
        private bool mIsLibraryItem = false;
        public bool IsLibraryItem
        {
            get { return mIsLibraryItem; }
            set
            {
                if (value == mIsLibraryItem) return;
                mIsLibraryItem = value;
                OnPropertyChanged("IsLibraryItem");
            }
        }
        /// <summary>
        /// Each of these nullable flags raises PropertyChanged only when the new value differs, so
        /// assigning the same value again is silent.
        /// </summary>
        private bool? mIsEnabled = true;
        public bool? IsEnabled
        {
            get { return mIsEnabled; }
            set
            {
                if (value == mIsEnabled) return;
                mIsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
        private bool? mIsSelected = false;
        public bool? IsSelected
        {
            get { return mIsSelected; }
            set
            {
                if (value == mIsSelected) return;
                mIsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
        private bool? mIsExpanded = false;
        public bool? IsExpanded
        {
            get { return mIsExpanded; }
            set
            {
                if (value == mIsExpanded) return;
                mIsExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }
        private bool mIsParentVer = false;
        public bool IsParentVer
        {
            get { return mIsParentVer; }
            set
            {
                if (value != mIsParentVer)
                {
                    mIsParentVer = value;
                    OnPropertyChanged("IsParentVer");
                }
            }
        }
        public bool IsCloudPath = false;
        public int FontType { get; set; }
        /// <summary>
        /// The upward recomputation in SetIsChecked follows this link. A node with no parent ends
        /// the chain.
        /// </summary>
        public DirectoryDisplayItem mParent = null;
        public int ItemIndex = (-1);
        /// <summary>
        /// VerifyCheckState compares this with mSelectedFiles.Count. A node counts as fully checked
        /// only when the two are equal and nonzero.
        /// </summary>
        public int mDirFiles = 0;
        /// <summary>
        /// Static, so one value is shared by every DirectoryDisplayItem.
        /// </summary>
        public static UInt64 mSelChildSize = 0;
        public object mObj = null;

        #region IsChecked

        /// <summary>
        /// Static and shared by all items. The IsChecked setter and FileChecked overwrite it before
        /// each change.
        /// </summary>
        static bool mCheckOfLeaf = false;
        /// <summary>
        /// Set on the placeholder child. SetIsChecked and FileChecked skip any child with this
        /// flag.
        /// </summary>
        public bool? mIsDummy = false;

        /// <summary>
        /// Called when file selections under this node change. The node is left as is if check is
        /// false and any child is fully checked, or if check is true and any non-dummy child is
        /// unchecked. Otherwise true becomes null, since selecting files makes the folder only
        /// partial. The state is then set without touching children and re-verified up the parents.
        /// Example: check true with every real child checked leaves IsChecked null.
        /// </summary>
        public void FileChecked(bool? check, bool add, UInt64 filesize)
        {
            for (int i = 0; i < ChildItems.Count; i++)
            {
                if (ChildItems[i].IsChecked == true && check != null && check == false)
                {
                    return;
                }
                else if (ChildItems[i].mIsDummy == false && ChildItems[i].IsChecked == false && check == true)
                {
                    return;
                }
            }
            if (add) mCheckOfLeaf = true; else mCheckOfLeaf = false;
            // The wait cursor covers the upward recomputation. SetIsChecked catches its own
            // exceptions, so the reset below always runs.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            if (check == true) check = null;
            SetIsChecked(check, false, true);
            Mouse.OverrideCursor = null;
        }

        private bool? mIsChecked = false;
        public bool? IsChecked
        {
            get { return mIsChecked; }
            // A user change cascades both ways, down to all real descendants and then up through
            // the parents. An equal value returns early with no notification.
            set
            {
                if (value == mIsChecked) return;
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                if (value == true) mCheckOfLeaf = true; else mCheckOfLeaf = false;
                SetIsChecked(value, true, true);
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Writes the field without an equality check and always raises PropertyChanged. A null
        /// value is never pushed to children. Children are called with updateParent false, so none
        /// of them re-verifies this node. The single VerifyCheckState call on mParent runs after
        /// all children are set. Exceptions are logged and swallowed, leaving the state as far as
        /// it got.
        /// </summary>
        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            try
            {
                mIsChecked = value;
                if (updateChildren && mIsChecked.HasValue)
                {
                    // The null test covers items built by the private constructor, whose
                    // ChildItems is never set.
                    for (int i = 0; ((ChildItems != null) && (i < ChildItems.Count)); i++)
                    {
                        if (ChildItems[i].mIsDummy == false)
                            ChildItems[i].SetIsChecked(mIsChecked, true, false);
                    }
                }

                if (updateParent) if (mParent != null) mParent.VerifyCheckState(mIsChecked);

                OnPropertyChanged("IsChecked");
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogText("SetIsChecked: Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Recomputes this node's tri-state from its children and selected files, then continues
        /// upward through SetIsChecked. Any selected file counts as a checked part. A child that is
        /// true or null counts as checked, and one that is false counts as unchecked. Dummy
        /// placeholders are not skipped here, so a node still holding its placeholder counts it as
        /// unchecked.
        /// </summary>
        void VerifyCheckState(bool? isCheckedChild)
        {
            try
            {
                bool someTrue = false;
                if (mSelectedFiles.Count > 0) someTrue = true;
                bool someFalse = false;
                for (int i = 0; i < ChildItems.Count; i++)
                {
                    bool? state = ChildItems[i].IsChecked;
                    if (state == false)
                    {
                        someFalse = true;
                    }
                    else if ((state == null) || (state == true))
                    {
                        someTrue = true;
                    }

                    // Once a mixed state is found the result is settled, so the loop stops early
                    // and the node becomes null.
                    if (someTrue && someFalse)
                    {
                        SetIsChecked(null, false, true);
                        return;
                    }
                }

                bool? state2 = true;
                // Past the loop, a partial (null) child still forces this node to null.
                if (isCheckedChild == null)
                    state2 = (null);
                else if ((someTrue == true) && (someFalse == false))
                {
                    // All children checked is not enough: files must be selected and their count
                    // must equal mDirFiles. Example: mDirFiles 4 with 4 selected gives true, while
                    // 2 selected, or none, gives null.
                    if ((mSelectedFiles.Count > 0) && (mDirFiles == mSelectedFiles.Count))
                        state2 = (true);
                    else
                        state2 = (null);
                }
                else if ((someTrue == false) && (someFalse == true))
                {
                    // All children unchecked gives false only when no files are selected.
                    if (mSelectedFiles.Count == 0)
                        state2 = (false);
                    else
                        state2 = (null);
                }
                else
                {
                    // Reached when there are no children and no selected files.
                    state2 = (null);
                }
                SetIsChecked(state2, false, true);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogText("VerifyCheckState: Exception=" + ex.Message);
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        protected void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public ObservableCollection<DirectoryDisplayItem> ChildItems { get; private set; }

        /// <summary>
        /// Keyed by string with FileDisplayItem values. Adding any other value type through the
        /// non-generic IDictionary throws.
        /// </summary>
        public IDictionary mSelectedFiles = new Dictionary<string, FileDisplayItem>();
        public bool? mIsDisplayed = false;

        public DirectoryDisplayItem(NodeType type)
        {
            mType = type;
            Initialize(Type <= NodeType.JobCloud);
        }

        public DirectoryDisplayItem(bool rootItem)
        {
            Type = NodeType.Folder;
            Initialize(rootItem);
        }

        /// <summary>
        /// Every real node starts with exactly one placeholder child, flagged by mIsDummy, and with
        /// ContainsDummyItems true.
        /// </summary>
        private void Initialize(bool rootItem)
        {
            this.ChildItems = new ObservableCollection<DirectoryDisplayItem>();
            DirectoryDisplayItem dummy = CreateDummy();
            dummy.IsChecked = IsChecked;
            dummy.mIsDummy = true;
            this.ChildItems.Add(dummy);
            this.ContainsDummyItems = true;
            this.IsRootLevel = rootItem;
            this.IsChecked = (false);
        }

        /// <summary>
        /// Builds a placeholder whose ChildItems and Name stay unset.
        /// </summary>
        private DirectoryDisplayItem(string dummyElementName)
        {
            // no need to do anything
        }

        public bool IsDummyItem(DirectoryDisplayItem item)
        {
            return item.Name == DirectoryDisplayItem.DummyItem;
        }

        public static DirectoryDisplayItem CreateDummy()
        {
            return new DirectoryDisplayItem(DirectoryDisplayItem.DummyItem);
        }
    }
}
