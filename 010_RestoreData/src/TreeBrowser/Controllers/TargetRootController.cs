using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Linq;
using System.Windows;
using System.IO;
using Alphaleonis.Win32.Filesystem;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using BackupUtilities;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;
#if RESTOREDATA
using RestoreData.TreeBrowser.Model;
#else
using BackupSettings.TreeBrowser.Controllers;
using FileSystemDataService = RestoreData.TreeBrowser.Model.FileSystemDataService;
#endif
using BackupUtilities.Shared;
using RestoreData.NetworkEnumerator;
using System.Text;
#if RESTOREDATA
using RestoreData.Resources;
#else
using BackupSettings.Resources;
#endif
using BackupSettings.TreeBrowser;


namespace RestoreData.TreeBrowser.Controllers
{
    /// <summary>
    /// Builds the restore-destination tree and lets the user create folders. Of its registered
    /// messages, it handles only targetChanged and createTargetRootFolder here.
    /// </summary>
    public class TargetRootController : BaseController, System.ComponentModel.INotifyPropertyChanged
    {
        public ExpandTargetPathDelegate mExpandTargetPathCallback;
        public CreateFolderDelegate mCreateFolderCallback;
        public EnableSystemPaneDelegate mEnableSystemPane;
        

        /// <summary>
        /// Static, so setting it makes every instance skip expand, select and targetChanged
        /// handling.
        /// </summary>
        public static bool _IgnoreSelections = false;
#if RESTOREDATA
        private static Logging mAppLog { get { return MainWindow.Instance.mAppLog; } }
#else
        private static Logging mAppLog { get { return BackupSettings.MainWindow.mAppLog; } }
#endif
        public bool SystemPathSelected = false;

        public IList<TargetDisplayItem> mRootItem;
        private IList<TargetDisplayItem> mDataSource;

        public IList<MediaFolders.MediaInfo> mSpecialFolderList = new List<MediaFolders.MediaInfo>();

        int mTabNumber = 0;
        private TargetDisplayItem mCurrentItem;
        public TargetDisplayItem CurrentItem
        {
            get { return mCurrentItem; }
            set
            {
                mCurrentItem = value;
                OnPropertyChanged("CurrentItem");
            }
        }

        public IList<TargetDisplayItem> DataSource
        {
            get { return mDataSource;}
            set { mDataSource = value; 
                OnPropertyChanged("DataSource");
            }
        }

        private string _targetPath = string.Empty;
        public string TargetPath
        {
            get { return _targetPath; }
            set
            {
                if (value == _targetPath) return;
                _targetPath = value;
                OnPropertyChanged("TargetPath");
            }
        }

        private string _targetPathDis = string.Empty;
        public string TargetPathDis
        {
            get { return _targetPathDis; }
            set
            {
                if (value == _targetPathDis) return;
                _targetPathDis = value;
                OnPropertyChanged("TargetPathDis");
            }
        }
        
        /// <summary>
        /// Throughout this class, a path whose first character is lowercase marks a disconnected
        /// drive. Such nodes are never expanded.
        /// </summary>
        private string mDisconnectedPath = "";
        /// <summary>
        /// The root of the Windows drive in lowercase, for example "C:\Windows" gives "c:\". It is
        /// used to flag system paths.
        /// </summary>
        private string osPath = GetSpecialFolderPath.GetWindowsFolder().Substring(0, 3).ToLower();
        private string winPath = GetSpecialFolderPath.GetWindowsFolder().ToLower();
        private string progPath = GetSpecialFolderPath.GetProgramFilesFolder().ToLower();
        private string prog64Path = GetSpecialFolderPath.GetProgramFilesX86Folder().ToLower();

        public TargetRootController()
        {
            // Each step has its own try so that a failure in one still lets the others run.
            // mRootItem is still null here, so the tree starts empty.
            try
            {
                mTabNumber = Mediator.mCurrentMediator;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("TargetRootController: mTabNumber exception error=" + ex.Message);
            }
            try
            {
                Mediator.Register(this, new string[] { "targetChanged", "getTargetItems", "setTargetPath", "createTargetRootFolder" });
            }
            catch (Exception ex)
            {
                mAppLog.LogError("TargetRootController: Mediator.Register exception error=" + ex.Message);
            }
            try
            {
                this.DataSource = mRootItem;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("TargetRootController: mRootItem exception error=" + ex.Message);
            }

        }

        public void ItemExpanded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (_IgnoreSelections) return;
                Mouse.OverrideCursor = Cursors.Wait;
                // The header cast requires a TreeViewItem source. An empty Path throws on [0]; any
                // such failure ends in the catch.
                TargetDisplayItem dir = (TargetDisplayItem)((TreeViewItem)e.OriginalSource).Header;
                if (dir == null) return;
                if (!char.IsLower(dir.Path[0]))
                {
                    if (dir.NodeType == FolderViewModel.BrowserNodeType.NetworkServer) LoadNetworkShares(dir);
                    else ExpandFolder(dir);
                    dir.IsExpanded = true;
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("ItemExpanded: Exception error=" + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        public void ItemSelected(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                CurrentItem = (e.OriginalSource as System.Windows.Controls.TreeView).SelectedItem as TargetDisplayItem;

                if (mCurrentItem != null && !_IgnoreSelections)
                {
                    // A path counts as a system path if it equals the Windows drive root or
                    // contains the Windows or Program Files folders as a substring, compared in
                    // lowercase.
                    SystemPathSelected = CurrentItem.Path.ToLower().Equals(osPath) || CurrentItem.Path.ToLower().Contains(winPath) ||
                                          CurrentItem.Path.ToLower().Contains(progPath) || CurrentItem.Path.ToLower().Contains(prog64Path);
                    mEnableSystemPane?.Invoke(SystemPathSelected);

                    // Paths longer than three characters get a trailing backslash, for example
                    // "D:\Restore" gives "D:\Restore\". A drive root like "D:\" already ends in
                    // one.
                    if (mCurrentItem.NodeType == FolderViewModel.BrowserNodeType.MyNetwork) TargetPath = string.Empty;
                    else if (mCurrentItem.Path.Length > 3) TargetPath = mCurrentItem.Path + "\\";
                    else TargetPath = mCurrentItem.Path;

                    if (!char.IsLower(mCurrentItem.Path[0]))
                    {
                        if (mCurrentItem.NodeType == FolderViewModel.BrowserNodeType.NetworkServer) 
                            LoadNetworkShares(mCurrentItem);
                        else ExpandFolder(mCurrentItem);
                        mCurrentItem.IsExpanded = true;
                        TargetPathDis = string.Empty;
                    }
                    else
                    {
                        // For a disconnected drive, the path shown falls back to the remembered
                        // disconnected path.
                        TargetPath = mDisconnectedPath;
                        TargetPathDis = "(Drive Disconnected)";
                    }
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("ItemSelected: Exception error=" + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void ExpandFolder(TargetDisplayItem dir)
        {
            try
            {
                if (dir != null)
                {
                    // Children are rebuilt on every expand, so earlier child nodes and their state
                    // are dropped.
                    dir.ChildItems.Clear();
                    if (dir.Path.Contains('/'))
                    {
                        // Everything up to and including the first '/' or '\' is removed, and Path
                        // is overwritten. For example "srv/C:\Data" becomes "C:\Data".
                        int numChars = dir.Path.IndexOfAny(new char[] { '/','\\' });
                        dir.Path = dir.Path.Substring(numChars + 1);
                    }
                    var dirs = FileSystemDataService.GetChildDirectories(dir.Path + "\\", dir.IsParentVer);
                    if (dirs != null)
                    {
                        // This is an exact, case-sensitive match on the Windows drive root. Only
                        // there are the media folders listed ahead of the ordinary subfolders.
                        if (dir.Path == GetSpecialFolderPath.GetWindowsFolder().Substring(0, 3))
                        {
                            mSpecialFolderList = new MediaFolders().GetMediaFolders(mAppLog);
                            foreach (var dt in mSpecialFolderList.Select(x => new TargetDisplayItem(false)
                            {
                                Name = x.mDisplayName,
                                Path = x.mDirInfo.FullName,
                                mParent = dir,
                                NodeType = FolderViewModel.BrowserNodeType.DriveFolder,
                                FolderIcon = x.FolderIcon
                            })) dir.ChildItems.Add(dt);
                        }
                        foreach (var fld in dirs.Select(x => new TargetDisplayItem(false) { Name = x.Name, Path = x.FullName, Attrib = x.Attributes }))
                        {
                            // Each child has its own try, so one failing folder is logged and the
                            // rest are still added.
                            try
                            {
                                // Reparse points and the "~sr" folder are left out of the tree.
                                if ((fld.Attrib & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;
                                if (fld.Name == "~sr") continue;
                                NativeMethods.SHFILEINFO shFile = new NativeMethods.SHFILEINFO();
                                int status = NativeMethods.SHGetFileInfo(fld.Path, NativeMethods.FILE_ATTRIBUTE_NORMAL,
                                    out shFile, (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)), 
                                    NativeMethods.SHGFI_ICON | NativeMethods.SHGFI_DISPLAYNAME);
                                // A nonzero status means the shell returned a display name, which
                                // then replaces the raw folder name.
                                if (status != 0) fld.Name = shFile.szDisplayName;
                                fld.NodeType = FolderViewModel.BrowserNodeType.DriveFolder;
                                fld.FolderIcon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(shFile.hIcon,
                                    new Int32Rect(00, 0, 16, 16), BitmapSizeOptions.FromEmptyOptions());
                                if (shFile.hIcon != IntPtr.Zero) NativeMethods.DestroyIcon(shFile.hIcon);
                                fld.mParent = dir;
                                // New children inherit only a full check, not a partial one.
                                if (dir.IsChecked == true) fld.IsChecked = true;
                                dir.ChildItems.Add(fld);
                            }
                            catch (Exception ex)
                            {
                                mAppLog.LogError("ItemExpanded: Child item error=" + ex.Message + 
                                    " Name=" + fld.Name);
                            }
                        }
                        // Reached only when a listing came back. If the listing is null, the
                        // children stay empty and the flag is unchanged.
                        dir.ContainsDummyItems = false;
                    }
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("ExpandFolder: Exception error=" + ex.Message);
            }
        }

        private void LoadNetworkShares(TargetDisplayItem dir)
        {
            try
            {
                GetNetShares ns = new GetNetShares();
                // Shares are enumerated before the old children are cleared, so a failing
                // enumeration leaves the previous shares in place.
                List<GetNetShares.SHARE_INFO_1> shis = ns.EnumNetShares(dir.Path);
                dir.ChildItems.Clear();
                foreach(var shi in shis)
                {
                    try
                    {
                        // Only disk shares are listed. The path joins server and share, for
                        // example "\\srv" + "\" + "data" gives "\\srv\data".
                        if (shi.shi1_type == (uint)GetNetShares.STYPE_DISKTREE)
                        {
                            TargetDisplayItem di = new TargetDisplayItem(false);
                            di.Name = shi.shi1_netname;
                            di.Path = dir.Path + "\\" + shi.shi1_netname;
                            di.IsRootLevel = true;
                            di.mParent = dir;
                            di.NodeType = FolderViewModel.BrowserNodeType.NetworkShare;
                            di.FolderIcon = BitmapFrame.Create(new Uri("pack://application:,,,/AppImages;component/Images/NetShare.png"));
                            dir.ChildItems.Add(di);
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // Per-share errors go to the console, not the application log, and the
                        // loop carries on with the next share.
                        Console.WriteLine(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
                dir.ContainsDummyItems = false;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("LoadNetworkShares: Exception error=" + ex.Message);
            }
        }

        public override void MessageNotification(string message, object args)
        {
            if (message == "targetChanged")
            {
                try
                {
                    if (_IgnoreSelections) return;
                    Mouse.OverrideCursor = Cursors.Wait;

                    var name= args as BackupSettings.Model.BackupTargets;
                    // No rebuild happens when a tree already exists and the current node's name
                    // equals the new root directory.
                    if (DataSource != null && mCurrentItem != null && name.RootDir == mCurrentItem.Name)  return;

                    mRootItem = new List<TargetDisplayItem>();
                    // A network target gets a single network node whose children are the servers
                    // found. Each server's shares load only when it is expanded or selected.
                    if (name.IsNetworkDevice)
                    {
                        TargetDisplayItem tdi = new TargetDisplayItem(true);
                        tdi.Name = AppStrings.ItemBrowser_NodeNetwork;
                        tdi.Path = AppStrings.ItemBrowser_NodeNetwork;
                        tdi.FolderIcon = BitmapFrame.Create(new Uri($"pack://application:,,,/AppImages;component/Images/MyNetwork.png"));
                        tdi.NodeType = FolderViewModel.BrowserNodeType.MyNetwork;
                        mRootItem.Add(tdi);

                        NetNodes nn = new NetNodes();
                        List<string> displayList = nn.EnumerateNetworkNodes(NativeMethods.ResourceScope.RESOURCE_GLOBALNET, NativeMethods.ResourceType.RESOURCETYPE_DISK, 
                            NativeMethods.ResourceUsage.RESOURCEUSAGE_CONNECTABLE | NativeMethods.ResourceUsage.RESOURCEUSAGE_CONTAINER | NativeMethods.ResourceUsage.RESOURCEUSAGE_ATTACHED, 
                            NativeMethods.ResourceDisplayType.RESOURCEDISPLAYTYPE_SERVER);
                        tdi.ChildItems.Clear();
                        foreach (var it in displayList)
                        {
                            TargetDisplayItem tdc = new TargetDisplayItem(true);
                            tdc.Name = it;
                            tdc.Path = it;
                            tdc.IsRootLevel = false;
                            tdc.mParent = tdi;
                            tdc.NodeType = FolderViewModel.BrowserNodeType.NetworkServer;
                            tdc.FolderIcon = BitmapFrame.Create(new Uri($"pack://application:,,,/AppImages;component/Images/MyComputer.png"));
                            tdi.ChildItems.Add(tdc);
                        }
                        tdi.ContainsDummyItems = false;
                    }
                    else
                    {
                        TargetDisplayItem tdi = new TargetDisplayItem(true);
                        // The name is the volume label plus the first two characters of the root,
                        // for example label "Backup" and "E:\" give "Backup (E:)".
                        tdi.Name = new Alphaleonis.Win32.Filesystem.DriveInfo(name.RootDir).VolumeLabel + " (" + name.RootDir.Substring(0, 2) + ")";
                        tdi.Path = name.RootDir;
                        tdi.NodeType = FolderViewModel.BrowserNodeType.LogicalDrive;
                        tdi.FolderIcon = BitmapFrame.Create(new Uri($"pack://application:,,,/AppImages;component/Images/drive.png"));
                        mRootItem.Add(tdi);
                        // For a mapped drive letter, the caller's RootDir is replaced with its
                        // remote name. If the letter is not mapped, the buffer stays empty and
                        // RootDir is unchanged. The node's Path was set before this, so it keeps
                        // the drive path.
                        StringBuilder sb = new StringBuilder(512);
                        int capacity = sb.Capacity;
                        NativeMethods.WNetGetConnection(name.RootDir[0].ToString() + ":", sb, ref capacity);
                        if (sb.Length > 0) name.RootDir = sb.ToString();
                        tdi.ChildItems.Clear();
                        // A lowercase first character marks a disconnected drive. Only the first
                        // such root is remembered.
                        if (!char.IsLower(name.RootDir[0]))
                        {
                            var dirs = FileSystemDataService.GetChildDirectories(name.RootDir, false);
                            if (dirs != null)
                            {
                                foreach (var di in dirs.Select(x => new TargetDisplayItem(false)
                                {
                                    Name = x.Name,
                                    Path = x.FullName,
                                    Attrib = x.Attributes
                                }))
                                {
                                    if ((di.Attrib & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                                    {
                                        // Shell display names are looked up only for non-UNC
                                        // paths.
                                        if (!di.Path.StartsWith(@"\\"))
                                        {
                                            NativeMethods.SHFILEINFO shFile = new NativeMethods.SHFILEINFO();
                                            int status = NativeMethods.SHGetFileInfo(di.Path, NativeMethods.FILE_ATTRIBUTE_NORMAL, 
                                                out shFile, (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)),
                                                NativeMethods.SHGFI_DISPLAYNAME);
                                            if (status != 0) di.Name = shFile.szDisplayName;
                                        }
                                        di.NodeType = FolderViewModel.BrowserNodeType.DriveFolder;
                                        di.FolderIcon = BitmapFrame.Create(new Uri($"pack://application:,,,/AppImages;component/Images/FolderClosed.png"));
                                        di.mParent = tdi;
                                        tdi.ChildItems.Add(di);
                                    }
                                }
                                tdi.ContainsDummyItems = false;
                            }
                        }
                        else
                        {
                            if (mDisconnectedPath == string.Empty) mDisconnectedPath = name.RootDir;
                        }
                    }
                    // The tree is published only after it is fully built.
                    this.DataSource = mRootItem;
                }
                catch (Exception ex)
                {
                    mAppLog.LogError("MessageNotification: TargetSelectedChanged error=" + ex.Message);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
            else if (message == "createTargetRootFolder")
            {
                try
                {
                    var folder = args as string;
                    if (BackupUtil.IsIllegalCharacter(folder))
                    {
                        MessageBox.Show("A folder name can't contain any of the following characters: *\\/:*?\"<>|", global::Shared.SkinSettingsAccess.ProductName);
                        return;
                    }
                    // The duplicate test compares displayed names of the selected node's children,
                    // ignoring case. A null mCurrentItem ends in the catch.
                    foreach (DirectoryDisplayItem it in mCurrentItem.ChildItems)
                    {
                        if (it.Name.ToUpper() == folder.ToUpper())
                        {
                            MessageBox.Show("A folder with this name already exists.", global::Shared.SkinSettingsAccess.ProductName);
                            return;
                        }
                    }
                    // Avoids a doubled separator: "D:\" + "New" gives "D:\New", and "D:\Data"
                    // gives "D:\Data\New".
                    var newFolder = mCurrentItem.Path[mCurrentItem.Path.Length - 1] == '\\' ? mCurrentItem.Path + folder : mCurrentItem.Path + "\\" + folder;
                    // The folder is created on disk first. If that throws, no node is added.
                    Directory.CreateDirectory(newFolder);
                    mCurrentItem.ChildItems.Add(new TargetDisplayItem(false) { Name = folder, Path = newFolder,
                        Attrib = FileAttributes.Directory, NodeType = FolderViewModel.BrowserNodeType.DriveFolder,
                        FolderIcon = BitmapFrame.Create(new Uri($"pack://application:,,,/AppImages;component/Images/FolderClosed.png"))});
                    // This runs later at Background priority and affects whichever child is last
                    // at that moment.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (System.Threading.ThreadStart)delegate()
                    {
                        mCurrentItem.ChildItems[mCurrentItem.ChildItems.Count - 1].IsRootLevel = true;
                    });
                }
                catch (Exception ex)
                {
                    mAppLog.LogError("MessageNotification: CreateTargetRootFolder error=" + ex.Message);
                }
            }
        }

        public delegate void CreateFolderDelegate(TargetDisplayItem tdi);
        
        public delegate void EnableSystemPaneDelegate(bool enable);

        public delegate void ExpandTargetPathDelegate(string target, int tabCount);

        /// <summary>
        /// The folder picked in the tree, which the job browser writes as the job items' target.
        /// </summary>
        public override string GetTargetTreePath()
        {
            return TargetPath;
        }

        public override void SetTargetTreePath(string target, int tabCount)
        {
            if (mRootItem != null)
            {
                // UNC paths and connected drives are expanded through the view's callback. Invoke
                // blocks until that finishes. A disconnected path is only shown.
                if ((target[0] == '\\') || !char.IsLower(target[0]))
                {
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (System.Threading.ThreadStart)delegate ()
                    {
                        mExpandTargetPathCallback?.Invoke(target, tabCount);
                    });
                }
                else TargetPath = target;

                // The target must be non-empty. A drive that is not ready is remembered with its
                // letter lowercased as the disconnected marker, for example "E:\Backup" gives
                // "e:\Backup".
                if (target[0] != '\\' && !new Alphaleonis.Win32.Filesystem.DriveInfo(target).IsReady)
                {
                    mDisconnectedPath = char.ToLower(target[0]) + target.Substring(1);
                }
                // Reassigning the same list raises the DataSource change again, so the binding
                // refreshes.
                this.DataSource = mRootItem;
            }
        }
    }
}
