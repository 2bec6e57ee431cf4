using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Model;
using RestoreData.TreeBrowser.Controllers;

namespace BackupSettings.TreeBrowser.Controllers
{
    /// <summary>
    /// Target folder tree of one job browser tab: the folders under the selected target, where the
    /// user picks (or creates) the folder the job backs up to. It answers targetChanged,
    /// getTargetItems, setTargetPath and createTargetRootFolder for its tab.
    /// </summary>
    public class TargetRootController : BaseController
    {
        public delegate void CreateFolderDelegate(DirectoryDisplayItem ddi);
        public CreateFolderDelegate mCreateFolderCallback;

        /// <summary>
        /// Static, so setting it makes every instance skip targetChanged handling.
        /// </summary>
        public static bool _IgnoreSelections = false;

        private DirectoryDisplayItem mCurrentItem;
        public DirectoryDisplayItem CurrentItem
        {
            get { return mCurrentItem; }
            set
            {
                mCurrentItem = value;
                if (value != null)
                    TargetPath = value.Path;
                OnPropertyChanged("CurrentItem");
            }
        }

        private ObservableCollection<DirectoryDisplayItem> mDataSource = new ObservableCollection<DirectoryDisplayItem>();
        public ObservableCollection<DirectoryDisplayItem> DataSource
        {
            get { return mDataSource; }
            set
            {
                mDataSource = value;
                OnPropertyChanged("DataSource");
            }
        }

        private string mTargetPath = string.Empty;
        public string TargetPath
        {
            get { return mTargetPath; }
            set
            {
                if (value == mTargetPath) return;
                mTargetPath = value;
                OnPropertyChanged("TargetPath");
            }
        }

        public TargetRootController()
        {
            Mediator.Register(this, "targetChanged", "getTargetItems", "setTargetPath", "createTargetRootFolder");
            mCreateFolderCallback = CreateFolder;
        }

        /// <summary>
        /// Lists the target's root and its first level of folders.
        /// </summary>
        private void LoadRoot(string rootDir)
        {
            // The root keeps its separator ("E:\"), so a job item's target always holds one.
            DirectoryDisplayItem root = new DirectoryDisplayItem(true) { Name = rootDir, Path = rootDir };
            IList<DirectoryInfo> dirs = FileSystemDataService.GetChildDirectories(rootDir);
            if (dirs != null)
            {
                foreach (DirectoryInfo di in dirs)
                {
                    if ((di.Attributes & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) != 0)
                        continue;
                    root.ChildItems.Add(new DirectoryDisplayItem(false) { Name = di.Name, Path = di.FullName, mParent = root });
                }
            }
            DataSource = new ObservableCollection<DirectoryDisplayItem> { root };
            CurrentItem = root;
        }

        /// <summary>
        /// Creates a new folder under the given item and selects it.
        /// </summary>
        private void CreateFolder(DirectoryDisplayItem ddi)
        {
            if (ddi == null)
                return;
            try
            {
                string name = "New Folder";
                string path = Path.Combine(ddi.Path, name);
                for (int i = 2; Directory.Exists(path); i++)
                    path = Path.Combine(ddi.Path, name + " (" + i.ToString() + ")");
                Directory.CreateDirectory(path);
                DirectoryDisplayItem child = new DirectoryDisplayItem(false) { Name = Path.GetFileName(path), Path = path, mParent = ddi };
                ddi.ChildItems.Add(child);
                CurrentItem = child;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("TargetRootController: CreateFolder error=" + ex.Message);
            }
        }

        public override void MessageNotification(string message, object args)
        {
            try
            {
                switch (message)
                {
                    case "targetChanged":
                        if (_IgnoreSelections)
                            break;
                        BackupTargets target = args as BackupTargets;
                        if (target != null)
                            LoadRoot(target.RootDir);
                        break;

                    case "createTargetRootFolder":
                        mCreateFolderCallback(CurrentItem);
                        break;
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("TargetRootController: MessageNotification error=" + ex.Message);
            }
        }

        public override void SetTargetTreePath(string target, int tabCount)
        {
            TargetPath = target;
        }

        public override string GetTargetTreePath()
        {
            return TargetPath;
        }
    }
}
