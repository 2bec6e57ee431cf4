/*
 * Builds and drives the restore browser's left-hand tree, with one root node per backup job. Each
 * root gets children for its VHD images, data-backup versions or target drives, and the tree is
 * published through DataSource for binding. ControllerGetBackupDrives builds the whole tree at
 * construction and again when an external device connects. Folder nodes fill lazily on expand
 * through CreateChildNodes or CreateCloudChildNodes. Selecting a node swaps the status control
 * shown in the main window and broadcasts "directoryChanged" through the Mediator. File-check
 * messages update the selected node's file set, and several static fields carry selection and
 * progress state shared with other views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Globalization;

using Alphaleonis.Win32.Filesystem;

using BackupUtilities;
using RestoreData.Model;
using BackupSettings.Model;
using RestoreData.TreeBrowser;
using RestoreData.TreeBrowser.Model;
using RestoreData.TreeBrowser.Views;
using RestoreData.DataAccess;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Controllers
{
    #region DirectorySelectorController

    /// <summary>
    /// Presenter/Controller for DirectorySelectorController
    /// </summary>
    public class DirectorySelectorController : BaseController, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Gets the data source.
        /// </summary>
        /// <value>
        /// The data source.
        /// </value>
        public IList<DirectoryDisplayItem> DataSource
        {
            get { return dataSource; }

            // There is no equality check here, unlike DisplayTotal, so every assignment raises
            // DataSource even when the same list is assigned again.
            set
            {
                dataSource = value;
                OnPropertyChanged("DataSource");
            }
        }

        /// <summary>
        /// Gets or sets the display total.
        /// </summary>
        /// <value>The display total.</value>
        public string DisplayTotal
        {
            get { return mDisplayTotal; }
            set
            {
                // Skips the notification when the text is unchanged, so bindings only refresh on a
                // real change; the initial text is "0.0 B".
                if (value == mDisplayTotal)
                    return;
                mDisplayTotal = value;
                OnPropertyChanged("DisplayTotal");
            }
        }
        #region Properties
        /// <summary>
        /// Created on the dispatcher after the constructor returns, so it is null until that
        /// deferred step has run; ItemSelected reads it with ?. for that window.
        /// </summary>
        public static StatusProgress mProgressControl = null;
        /// <summary>
        /// The status control currently hosted in gridControlDock, replaced by SetStatusWindow;
        /// ItemClicked checks its type.
        /// </summary>
        public static UserControl mCurrentControl = null;
        /// <summary>
        /// Static, so it outlives tree rebuilds; ControllerGetBackupDrives uses its Name to
        /// reselect the same job node after rebuilding.
        /// </summary>
        public static DirectoryDisplayItem mSelectedTreeItem = null;
        private static MainWindow mMainWin = null;
        /// <summary>
        /// Path of the last VHD node selected or expanded, updated in ItemSelected, ItemExpanded
        /// and the "setSourceItem" message.
        /// </summary>
        public string mCurrentVhd = string.Empty;
        /// <summary>
        /// The node whose status view is shown; file check and uncheck messages update its
        /// mSelectedFiles collection.
        /// </summary>
        public DirectoryDisplayItem mTreeViewItem;
        private string mDisplayTotal = "0.0 B";
        /// <summary>
        /// Holds the size of the file most recently checked or unchecked, not a running total; it
        /// starts at ulong.MaxValue.
        /// </summary>
        public static ulong mSelectedFileSize = ulong.MaxValue;
        /// <summary>
        /// Set to true by the child-node builders while children are added, and cleared at the end
        /// of ItemExpanded.
        /// </summary>
        public static bool mExpandInProcess = false;
        /// <summary>
        /// Static root list, replaced by a new list on each ControllerGetBackupDrives call and then
        /// assigned to DataSource.
        /// </summary>
        public static IList<DirectoryDisplayItem> mRootItem;
        public static bool mFullTree = false;
        public static bool mIsTabs = false;
        public delegate void BringTreeNodeToViewDelegate();
        /// <summary>
        /// Invoked on the dispatcher after each tree build, just before DataSource is reassigned;
        /// it may be null.
        /// </summary>
        public BringTreeNodeToViewDelegate mBringNodeToViewCallback;
        private IList<DirectoryDisplayItem> dataSource;

        #endregion Properties
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySelectorController"/> class.
        /// </summary>
        public DirectorySelectorController(BringTreeNodeToViewDelegate callback)
        {
            mTreeViewItem = null;
            // Joins the Mediator so that MessageNotification receives the listed messages.
            this.Mediator.AddInstance();
            this.Mediator.Register(this, new string[] { "fileItemChecked", "folderChecked", "folderUnchecked", "externalDeviceConnected", "getSourceItems", "setSourceItem", "targetChanged" });
            mMainWin = Application.Current.MainWindow as MainWindow;
            mRootItem = null;
            mBringNodeToViewCallback = callback;
            // Builds the tree synchronously so DataSource can be bound right away; the build also
            // posts a second DataSource assignment to run later.
            ControllerGetBackupDrives();
            DataSource = mRootItem;

            // Next load delayed stuff:
            Application.Current.Dispatcher.BeginInvoke(
                           DispatcherPriority.Render,
                                new ThreadStart(() =>
                                {
                                    // Runs at Render priority after construction, so the progress
                                    // control is added to the dock only once the dispatcher
                                    // processes this queued work.
                                    mProgressControl = new StatusProgress();
                                    MainWindow.Instance.gridProgressDock.Children.Add(mProgressControl);
                                }));
        }

        #endregion Constructor
        #region Events
        /// Place mediator registered methods here.
        /// Update method should never call data retrieval method needlessly

        #region ControllerGetBackupDrives

        /// <summary>
        /// ControllerGetBackupDrives
        /// </summary>
        private void ControllerGetBackupDrives()
        {
            // Rebuilds the tree: it loads devices and VHDs, then makes one root per job, where
            // every non-cloud job becomes a root node. VHD jobs list every known VHD backup, data
            // jobs list version folders when the target is reachable, and other jobs list each
            // item's target. Errors inside one job's children are logged and the remaining jobs
            // still load; an error anywhere else aborts the build and leaves mRootItem partly
            // filled.
            try
            {
                BackupUtilities.DeviceList list = new BackupUtilities.DeviceList(true, false, MainWindow.Instance.mAppLog);
                MainWindow.Instance.devices.LoadDevices(false, true, false);

                // VHDs must be loaded here because GetVhdBackups and IsVhdAttached are read
                // further down.
                VhdRepository.Instance.LoadVhds();

                // A fresh list on every call, so older node objects are dropped; index numbers the
                // roots in job order.
                mRootItem = new List<DirectoryDisplayItem>();
                int index = 0;

                foreach (BackupJobs job in BackupJobRepository.Instance.mJobs)
                {
                    DirectoryDisplayItem jobItem = null;

                    // If this is not a cloud job
                    if (!job.IsCloudBackup)
                    {
                        // The checks run in the order data, VHD, system, so a job that matches
                        // more than one flag gets the first matching node type.
                        if (job.IsDataBackup)
                        {
                            jobItem = new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.JobData);
                        }
                        else if (job.IsVhdSystemBackup)
                        {
                            jobItem = new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.JobVhd);
                        }
                        else if (job.IsSystemBackup)
                        {
                            jobItem = new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.JobSystem);
                        }

                        jobItem.Name = job.JobName;
                        // Every descendant copies this index, so any node can be traced back to
                        // its root job's position.
                        jobItem.ItemIndex = index++;
                        jobItem.IsSelected = false;
                        
                        mRootItem.Add(jobItem);

                        // Starts the job with no children; the branches below add them.
                        jobItem.ChildItems.Clear();

                        // Reset node selection if this is the same node
                        if (job.JobName == mSelectedTreeItem?.Name)
                        {
                            // Keeps the highlight on the same job across rebuilds, since the old
                            // node object is no longer in the tree.
                            jobItem.IsSelected = true;
                        }
                    }

                    // The VHD branch lists every VHD backup in the repository under this job, then
                    // skips the data and target branches through continue.
                    if (job.IsVhdSystemBackup)
                    {
                        // Process Full backups
                        foreach (Vhds vhd in VhdRepository.Instance.GetVhdBackups())
                        {
                            DirectoryDisplayItem vhdItem = new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.VHD);
                            vhdItem.mParent = jobItem;
                            vhdItem.ItemIndex = jobItem.ItemIndex;
                            // The file name is taken to look like NAME-HHmm-MMddyyyy plus an
                            // extension. Cutting off everything after the last two hyphens leaves
                            // NAME, even if NAME itself contains hyphens. For example,
                            // PC1-1530-xxxxxxxx.vhdx gives the computer name PC1.
                            string computerName = vhd.VhdPath.Substring(vhd.VhdPath.LastIndexOf('\\') + 1);
                            computerName = computerName.Substring(0, computerName.LastIndexOf('-'));
                            computerName = computerName.Substring(0, computerName.LastIndexOf('-'));

                            // start after 'computerName-'
                            string timeString = vhd.VhdPath.Substring(vhd.VhdPath.LastIndexOf('\\') + 1).Substring(computerName.Length);
                            // The four characters after the '-' that follows the computer name in
                            // the file name are read as HHmm. In the example above this gives
                            // "1530".
                            timeString = timeString.Substring(timeString.IndexOf('-') + 1, 4);

                            // The 8 characters after the last hyphen in the path are read as
                            // MMddyyyy, and the HHmm time from above is appended, so the string
                            // parsed is 12 digits with the invariant culture. A name that does not
                            // fit throws here, and the outer catch ends the whole build.
                            DateTime pointInTime = DateTime.ParseExact(vhd.VhdPath.Substring(vhd.VhdPath.LastIndexOf('-') + 1, 8) + timeString, @"MMddyyyyHHmm", CultureInfo.InvariantCulture);

                            // The label shows the computer name and the local short date and time,
                            // for example " PC: PC1  Date: " followed by the date and time.
                            vhdItem.Name = (" PC: " + computerName) + "  Date: " + pointInTime.ToShortDateString() + " " + pointInTime.ToShortTimeString();
                            vhdItem.Path = vhd.VhdPath;
                            jobItem.ChildItems.Add(vhdItem);
                            vhdItem.ChildItems.Clear();

                            // if VHD is already mounted, show mounted drives
                            if (vhd.IsVhdAttached)
                            {
                                // Only VHDs that are already attached get children, one Drive node
                                // per drive letter, with paths such as "E:\".
                                var driveLetters = vhd.GetVhdDriveLetters();

                                foreach (char driveLetter in driveLetters)
                                {
                                    DirectoryDisplayItem driveItem = new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.Drive);
                                    driveItem.mParent = vhdItem;
                                    driveItem.ItemIndex = vhdItem.ItemIndex;
                                    driveItem.Name = "Drive " + driveLetter.ToString();
                                    driveItem.Path = driveLetter.ToString() + ":\\";
                                    vhdItem.ChildItems.Add(driveItem);
                                }
                            }
                        }

                        continue;
                    }
                    else if (job.IsDataBackup)
                    {
                        try
                        {
                            // Only the first job item is used. Its target path is cut back two
                            // directory levels, for example E:\Backups\Job\Data gives E:\Backups,
                            // and the version folders are searched there.
                            BackupJobItem item = job.JobItems[0];
                            string targetDir = item.TargetPath.Substring(0, item.TargetPath.LastIndexOf('\\'));
                            targetDir = targetDir.Substring(0, targetDir.LastIndexOf('\\'));

                            // For data jobs the root's Path holds the job id rather than a
                            // file-system path.
                            jobItem.Path = job.JobId.ToString();
                            ShortGuid currentJobGuid = job.JobId;

                            // For data jobs only add versions if target is reachable
                            if (item.IsValidTarget && (new Alphaleonis.Win32.Filesystem.DriveInfo(targetDir)).IsReady)
                            {
                                // Version folders are listed only when the target is valid and its
                                // drive reports ready; otherwise a single Drive node stands in for
                                // the target.
                                IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> versionDirs =
                                    FileSystemDataService.GetVersionDirectories(targetDir, currentJobGuid.Value);

                                // Loop thru each version for the current job
                                foreach (Alphaleonis.Win32.Filesystem.DirectoryInfo info in versionDirs)
                                {
                                    // The folder name loses its last 2 characters, and its first
                                    // 11 characters are parsed as yyMMdd-HHmm. A name shorter than
                                    // 13 characters throws, and the catch skips the rest of this
                                    // job's versions.
                                    string temp1 = info.Name.Substring(0, info.Name.Length - 2).Substring(0, 11);
                                    DateTime dateTemp = DateTime.ParseExact(temp1, @"yyMMdd-HHmm", CultureInfo.InvariantCulture);
                                    DirectoryDisplayItem dirItem = new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.Version);
                                    dirItem.mParent = jobItem;
                                    dirItem.ItemIndex = jobItem.ItemIndex;
                                    dirItem.IsParentVer = true;
                                    // Cuts the seconds from the long time string by removing the
                                    // last ':' and the two digits after it, so 3:30:00 PM becomes
                                    // 3:30 PM.
                                    string strTemp = dateTemp.ToLongTimeString().Remove(dateTemp.ToLongTimeString().LastIndexOf(':'), 3);

                                    // A marker in the folder name picks the label: "@~%" means
                                    // realtime, "@~#" means full, and anything else is shown as
                                    // incremental.
                                    if (info.Name.Contains(@"@~%"))
                                    {
                                        dirItem.Name = "Backup Realtime: " + dateTemp.ToLongDateString() + ", " + strTemp;
                                    }
                                    else
                                    {
                                        dirItem.Name = ((info.Name.Contains(@"@~#") ? "Backup Full: " : "Backup Incremental: ")) + dateTemp.ToLongDateString() + ", " + strTemp;
                                    }
                                    dirItem.Path = info.FullName;
                                    jobItem.ChildItems.Add(dirItem);
                                }
                            }
                            else
                            {
                                // For offline data job just show the target
                                DirectoryDisplayItem driveItem = new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.Drive);
                                // An offline target is still shown; when the drive reports
                                // NoRootDirectory it is labelled as disconnected, and an invalid
                                // target gets no Path at all.
                                driveItem.mParent = jobItem;
                                driveItem.ItemIndex = jobItem.ItemIndex;
                                if (item.IsValidTarget)
                                {
                                    driveItem.Name = (new Alphaleonis.Win32.Filesystem.DriveInfo(targetDir)).DriveType == System.IO.DriveType.NoRootDirectory ?
                                        targetDir + " (Drive Disconnected)" :
                                        "Drive " + targetDir;
                                    driveItem.Path = targetDir + "\\";
                                }
                                else
                                {
                                    driveItem.Name = "(Drive Disconnected)";
                                }

                                driveItem.ChildItems.Clear();
                                jobItem.ChildItems.Add(driveItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            MainWindow.Instance.mAppLog.LogError("ControllerGetBackupDrives data job loop error=" + ex.Message);
                        }
                    }
                    else
                    {
                        // This is an image or sysate job, show all item targets
                        foreach (var item in job.JobItems)
                        {
                            try
                            {
                                // A target path of 3 characters or fewer, such as "E:\", becomes a
                                // Drive node; anything longer becomes a Folder node.
                                DirectoryDisplayItem driveItem = new DirectoryDisplayItem(
                                    (item.TargetPath.Length > 3) ? DirectoryDisplayItem.NodeType.Folder : DirectoryDisplayItem.NodeType.Drive
                                    );
                                driveItem.mParent = jobItem;
                                driveItem.ItemIndex = jobItem.ItemIndex;

                                if (item.IsValidTarget)
                                {
                                    // This code lies in the non-data branch, so the condition
                                    // always picks the full TargetPath.
                                    string targetDir = !job.IsDataBackup ?
                                        item.TargetPath :
                                        item.TargetPath.Substring(0, item.TargetPath.LastIndexOf('\\') + 1);

                                    // Tests for a drive-letter path (":\" at positions 1–2) or a
                                    // UNC path. A path shorter than 3 characters throws in
                                    // Substring, and the per-item catch logs it and skips that
                                    // item.
                                    if (targetDir.Substring(1, 2).Equals(@":\") || targetDir.StartsWith(@"\\"))
                                    {
                                        // When this test passes, the label becomes the volume
                                        // label plus the drive letter in parentheses; otherwise
                                        // the raw path is shown, with a disconnected note when the
                                        // drive has no root.
                                        if (!driveItem.IsTarget || (new Alphaleonis.Win32.Filesystem.DriveInfo(targetDir)).IsReady)
                                        {
                                            driveItem.Name = (new Alphaleonis.Win32.Filesystem.DriveInfo(targetDir)).VolumeLabel + " (" + targetDir.Substring(0, 1) + ":)";
                                        }
                                        else
                                        {
                                            driveItem.Name = targetDir;
                                            if ((new Alphaleonis.Win32.Filesystem.DriveInfo(targetDir)).DriveType== System.IO.DriveType.NoRootDirectory)
                                            {
                                                driveItem.Name += " (Drive Disconnected)";
                                            }

                                            driveItem.ChildItems.Clear();
                                        }
                                    }
                                    else
                                    {
                                        driveItem.Name = targetDir;
                                        if ((new Alphaleonis.Win32.Filesystem.DriveInfo(targetDir)).DriveType== System.IO.DriveType.NoRootDirectory)
                                        {
                                            driveItem.Name += " (Drive Disconnected)";
                                        }

                                        driveItem.ChildItems.Clear();
                                    }

                                    driveItem.Path = targetDir;
                                }
                                else
                                {
                                    // An invalid target is forced to Drive type and keeps no Path;
                                    // the disconnected note is appended to whatever Name the node
                                    // already has.
                                    driveItem.Type = DirectoryDisplayItem.NodeType.Drive;
                                    driveItem.Name += "(Drive Disconnected)";
                                    driveItem.ChildItems.Clear();
                                }

                                jobItem.ChildItems.Add(driveItem);
                            }
                            catch (Exception ex)
                            {
                                MainWindow.Instance.mAppLog.LogError("ControllerGetBackupDrives system job loop error=" + ex.Message);
                            }
                        }
                    }
                }

                // The callback and the DataSource swap are queued at Background priority, so they
                // run after pending rendering and input work, not inside the build call.
                Application.Current.Dispatcher.BeginInvoke(
                           DispatcherPriority.Background,
                                new ThreadStart(() =>
                                {
                                    mBringNodeToViewCallback?.Invoke();
                                    DataSource = mRootItem;
                                }));
            }
            catch (Exception ex)
            {
                // Failures while loading devices or VHDs or while parsing, and any error not
                // caught per job, are only logged; the tree keeps whatever was built before the
                // error.
                MainWindow.Instance.mAppLog.LogError("ControllerGetBackupDrives error=" + ex.Message);
            }
        }
        #endregion ControllerGetBackupDrives
        #region ItemClicked

        /// <summary>
        /// ItemClicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ItemClicked(Object sender, RoutedEventArgs e)
        {
            // Make sure the selected item is highlighted if user had focus elsewhere
            Application.Current.Dispatcher.BeginInvoke(
                           DispatcherPriority.Render,
                                new ThreadStart(() =>
                                {
                                    // Queued at Render priority so the click's own selection
                                    // handling finishes first. The current node's status view is
                                    // rebuilt only when a StatusFile control is showing.
                                    if (mCurrentControl is StatusFile)
                                    {
                                        ItemSelected(null, null);
                                    }
                                }));
        }

        #endregion ItemClicked
        #region ItemSelected

        /// <summary>
        /// TreeView Directory Item Selected.  Using hybrid lazy/eager fetch.
        /// </summary>
        /// <remarks>
        /// Eager fetch when going up the tree hierarchy (retrieving the root of each child item)
        /// Lazy fetch on ItemExpanded, happens when user clicks the expand arrow.
        /// Purging/refreshing method:
        ///     When ItemSelected clears the expanded node child items, dummy items are added in it's place.
        ///     When the user clicks on the expand arrow, ItemExpanded clears the Dummy node and retrieves the child nodes.
        /// </remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ItemSelected(Object sender, RoutedEventArgs e)
        {
            try
            {


                // A null e means a re-show request from ItemClicked, which reuses
                // mSelectedTreeItem. Otherwise the node comes from the TreeView that raised the
                // event, and a null node ends the call.
                DirectoryDisplayItem TreeItem = (e== null) ?
                    mSelectedTreeItem :
                    (e.OriginalSource as TreeView).SelectedItem as DirectoryDisplayItem;
                if (TreeItem == null)
                {
                    return;
                }

                // The remembered selection is updated before the status window is built, so a
                // rebuild of the tree can restore it by name.
                mSelectedTreeItem = TreeItem;
                if (TreeItem.IsVhd)
                {
                    mCurrentVhd = TreeItem.Path;
                }

                // The status control is swapped before mTreeViewItem changes, so SetStatusWindow
                // always receives the new node.
                mSelectedTreeItem.IsSelected = true;
                SetStatusWindow(mSelectedTreeItem);
                mTreeViewItem = mSelectedTreeItem;

                // Invoke at Send priority runs synchronously, so listeners get "directoryChanged"
                // before this method returns.
                Application.Current.Dispatcher.Invoke(
                    DispatcherPriority.Send,
                        new ThreadStart(() =>
                        {
                            Mediator.NotifyColleagues("directoryChanged", mTreeViewItem);
                        }));

            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("ItemSelected: Exception error=" + ex.Message);
            }
            finally
            {
                // Marking the routed event handled stops it from bubbling to parent TreeViews; the
                // re-show path has no event to mark.
                if (e != null)
                {
                    e.Handled = true;
                }

                // The progress control may still be null here if its deferred creation has not run
                // yet, which counts as no reset needed.
                if (mProgressControl?.mResetNeeded ?? false)
                {
                    mProgressControl.ResetControls();
                }
            }
        }

        #endregion ItemSelected
        #region ItemExpanded

        /// <summary>
        /// ItemExpanded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ItemExpanded(Object sender, RoutedEventArgs e)
        {
            try
            {
                // The wait cursor stays on for the whole expand, because directory listing runs on
                // the UI thread, and the finally block clears it.
                Mouse.OverrideCursor = Cursors.Wait;
                // The expanded container's Header is the bound DirectoryDisplayItem; a Header of
                // another type makes the cast throw, and the catch logs it.
                DirectoryDisplayItem item = (DirectoryDisplayItem)((TreeViewItem)e.OriginalSource).Header;

                // Just leave if parse error
                if (item == null)
                {
                    return;
                }

                // Reset vhd path
                if (item.IsVhd)
                {
                    mCurrentVhd = item.Path;
                }

                // If drive node not selected, ignore updating child items
                if (item.IsCloudPath)
                {
                    // Cloud nodes are re-queried on every expand, while local nodes are queried
                    // only while they still hold dummy children.
                    CreateCloudChildNodes(item);
                }
                else if (item?.Path != null &&  item.ContainsDummyItems)
                {
                    // Only folder, target and version nodes load children; drives, jobs and VHDs
                    // keep what ControllerGetBackupDrives gave them.
                    if (item.IsFolder || item.IsTarget || item.IsVersion)
                    {
                        CreateChildNodes(item);
                    }
                }

                mExpandInProcess = false;
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("ItemExpanded: Exception error=" + ex.Message);
            }
            finally
            {
                // Unlike ItemSelected, this reads mProgressControl directly, with no null check.
                if (mProgressControl.mResetNeeded)
                {
                    mProgressControl.ResetControls();
                }
                Mouse.OverrideCursor = null;
            }
        }
        #endregion
        #region CreateCloudChildNodes and CreateChildNodes

        /// <summary>
        /// CreateCloudChildNodes
        /// </summary>
        /// <param name="item"></param>
        public void CreateCloudChildNodes(DirectoryDisplayItem item)
        {
            try
            {
                // Replaces the node's children with the cloud folders for the node. Disabled or
                // VHD nodes end up with no children while ContainsDummyItems stays set, so a later
                // expand tries again; the same happens when the service returns null.
                item.ChildItems.Clear();

                // Only if this node is enabled and not a VHD
                if ((item.IsEnabled ?? false) && !item.IsVhd)
                {
                    MainWindow.Instance.mAppLog.LogText("ItemExpanded: GetChildDirectories -> " + item.Path);
                    // The folder list comes from the cloud data service, which is asked for
                    // folder-type entries under this node.
                    IList<DirectoryDisplayItem> dirs = FileSystemDataService.GetCloudFolders(item, SqlItemQueue.CloudDriveDataTypes.cdFolder);

                    if (dirs != null)
                    {
                        // Saves the parent's tri-state check so it can be put back if adding or
                        // checking children changes it.
                        var itemParentState = item.IsChecked;
                        mExpandInProcess = true;
                        foreach (DirectoryDisplayItem dirItem in dirs)
                        {
                            try
                            {
                                NativeMethods.SHFILEINFO fileInfo = new NativeMethods.SHFILEINFO();

                                // When the shell call succeeds, its display name replaces the
                                // service's name; a zero return keeps the original name.
                                if (NativeMethods.SHGetFileInfo(dirItem.Path, 0x80, out fileInfo, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)), 0x200) != 0)
                                {
                                    dirItem.Name = fileInfo.szDisplayName;
                                }

                                dirItem.mParent = item;
                                dirItem.IsParentVer = item.IsParentVer;

                                // Children inherit a check only from a fully checked parent; a
                                // partly checked (null) or unchecked parent leaves them unchecked.
                                if (item.IsChecked ?? false)
                                {
                                    dirItem.IsChecked = true;
                                }

                                item.ChildItems.Add(dirItem);
                            }
                            catch (Exception ex)
                            {
                                MainWindow.Instance.mAppLog.LogError("ItemExpanded: Child item error=" + ex.Message + " Name=" + dirItem.Name);
                            }
                        }

                        // Puts back the parent's check state from before the children were added,
                        // so expanding never changes what the user has checked.
                        if (item.IsChecked != itemParentState)
                        {
                            item.IsChecked = itemParentState;
                        }

                        // Clear dummies flag
                        item.ContainsDummyItems = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("ItemExpanded: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// CreateChildNodes
        /// </summary>
        /// <param name="item"></param>
        public void CreateChildNodes(DirectoryDisplayItem item)
        {
            try
            {
                // Same flow as CreateCloudChildNodes, but children come from the file system under
                // item.Path plus a backslash. IsParentVer is passed along so the listing can treat
                // version folders differently.
                item.ChildItems.Clear();

                // Only if this node is enabled and not a VHD
                if ((item.IsEnabled ?? false) && !item.IsVhd)
                {
                    MainWindow.Instance.mAppLog.LogText("ItemExpanded: GetChildDirectories -> " + item.Path);
                    // A null result leaves the node empty while ContainsDummyItems stays set, so
                    // the next expand retries the listing.
                    IList<DirectoryInfo> dirs = FileSystemDataService.GetChildDirectories(item.Path + @"\", item.IsParentVer);

                    if (dirs != null)
                    {                        

                        var itemParentState = item.IsChecked;
                        mExpandInProcess = true;
                        // Each directory is projected into a Folder node that takes the parent's
                        // ItemIndex, so the whole branch stays tied to one root job.
                        foreach (DirectoryDisplayItem dirItem in
                            from x in dirs 
                            select new DirectoryDisplayItem(DirectoryDisplayItem.NodeType.Folder)
                            {
                                Name = x.Name,
                                Path = x.FullName,
                                Attrib=x.Attributes,
                                ItemIndex = item.ItemIndex,
                            }   )

                        {
                            try
                            {
                                NativeMethods.SHFILEINFO fileInfo = new NativeMethods.SHFILEINFO();

                                if (NativeMethods.SHGetFileInfo(dirItem.Path, 0x80, out fileInfo, (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)), 0x200) != 0)
                                {
                                    dirItem.Name = fileInfo.szDisplayName;
                                }

                                dirItem.mParent = item;
                                dirItem.IsParentVer = item.IsParentVer;

                                if (item.IsChecked ?? false)
                                {
                                    dirItem.IsChecked = true;
                                }

                                item.ChildItems.Add(dirItem);
                            }
                            catch (Exception ex)
                            {
                                MainWindow.Instance.mAppLog.LogError("ItemExpanded: Child item error=" + ex.Message + " Name=" + dirItem.Name);
                            }
                        }

                        if (item.IsChecked != itemParentState)
                        {
                            item.IsChecked = itemParentState;
                        }

                        // Clear dummies flag
                        item.ContainsDummyItems = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("ItemExpanded: Exception error=" + ex.Message);
            }
        }
        #endregion CreateCloudChildNodes and CreateChildNodes
        #region MessageNotification

        /// <summary>
        /// Handles the messages this controller registered for. Whatever the message, the progress
        /// control's reset check runs afterwards, and messages with no case here only reach that
        /// check.
        /// </summary>
        public override void MessageNotification(string message, object args)
        {
            switch (message)
            {
                case "setSourceItem":
                    // Set the RestoreToDir to the up to date version of the backup source location
                    try
                    {
                        // Designer quirk...
                        if (mRootItem.Count == 0)
                        {
                            break;
                        }

                        // Always selects the first root job, whatever the args; the status window
                        // is rebuilt only if that node's name differs from the one already shown.
                        mSelectedTreeItem = mRootItem[0];

                        if (mSelectedTreeItem.IsVhd)
                        {
                            mCurrentVhd = mSelectedTreeItem.Path;
                        }

                        if (mTreeViewItem == null || (mSelectedTreeItem.Name != mTreeViewItem.Name))
                        {
                            mSelectedTreeItem.IsSelected = true;
                            SetStatusWindow(mSelectedTreeItem);
                            mTreeViewItem = mSelectedTreeItem;
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.Instance.mAppLog.LogError("MessageNotification: TargetSelectedChanged error=" + ex.Message);
                    }

                    break;

                case "fileItemChecked":
                    try
                    {
                        if (mTreeViewItem != null)
                        {
                            // Files are tracked in the node's mSelectedFiles under their name, so
                            // checking a name twice or unchecking an absent one changes nothing.
                            FileDisplayItem item = args as FileDisplayItem;

                            if (item.IsChecked ?? false)
                            {
                                if (!mTreeViewItem.mSelectedFiles.Contains(item.Name))
                                {
                                    mTreeViewItem.mSelectedFiles.Add(item.Name, item);
                                    // This value is overwritten with the single file's size on
                                    // every toggle.
                                    mSelectedFileSize = (ulong)item.FileSize;

                                    // If all files are checked, propagate the check up the tree
                                    if (mTreeViewItem.mSelectedFiles.Count == FileSelectorController.mFileCount)
                                    {
                                        // When the checked count equals
                                        // FileSelectorController.mFileCount, the folder becomes
                                        // fully checked. For example, 3 of 3 files gives true,
                                        // while 2 of 3 gives null, which is partly checked.
                                        mTreeViewItem.FileChecked(true, true, (ulong)item.FileSize);
                                    }
                                    else
                                    {
                                        mTreeViewItem.FileChecked(null, true, (ulong)item.FileSize);
                                    }
                                }
                            }
                            else
                            {
                                if (mTreeViewItem.mSelectedFiles.Contains(item.Name))
                                {
                                    mTreeViewItem.mSelectedFiles.Remove(item.Name);
                                    mSelectedFileSize = (ulong)item.FileSize;

                                    // If no more files selected, uncheck the parent (if not already unchecked)
                                    if (mTreeViewItem.mSelectedFiles.Count == 0 && mTreeViewItem.IsChecked != false)
                                    {
                                        // Unchecking the last file clears the folder check, but
                                        // only if the folder is not already unchecked; otherwise
                                        // the folder is marked partly checked.
                                        mTreeViewItem.FileChecked(false, false, (ulong)item.FileSize);
                                    }
                                    else
                                    {
                                        mTreeViewItem.FileChecked(null, false, (ulong)item.FileSize);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.Instance.mAppLog.LogError("MessageNotification: FileItemChecked error=" + ex.Message);
                    }

                    // Runs even when the check handling above failed or no node is selected, so
                    // the progress view always recounts.
                    mProgressControl.RestoreItemChecked();
                    break;

                case "folderChecked":
                case "folderUnchecked":
                    // Folder check changes skip the recount while a disconnected target node is
                    // selected, which is detected by its name text.
                    if (mTreeViewItem == null || !mTreeViewItem.Name.Contains("Drive Disconnected"))
                    {
                        mProgressControl.RestoreItemChecked();
                    }
                    break;

                case "externalDeviceConnected":
                    try
                    {
                        // Rebuilds the whole tree so new targets appear; the rebuild restores the
                        // selection by job name.
                        ControllerGetBackupDrives();
                    }
                    catch (Exception ex)
                    {
                        MainWindow.Instance.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + ex.Message);
                    }
                    break;
            }

            // Runs after every message, including those that only hit the break.
            if (mProgressControl.mResetNeeded)
            {
                mProgressControl.ResetControls();
            }
        }

        #endregion MessageNotification
        #region SetStatusWindow

        /// <summary>
        /// SetStatusWindow
        /// </summary>
        /// <param name="node"></param>
        private void SetStatusWindow(DirectoryDisplayItem node)
        {
            // Tells any folder sizing that is under way to stop before its status control is
            // removed.
            StatusFolder.mAbortSizing = true;

            // The dock is expected to hold at most one status control, which is always child 0.
            if (MainWindow.Instance.gridControlDock.Children.Count > 0)
            {
                MainWindow.Instance.gridControlDock.Children.RemoveAt(0);
            }

            // Node types without a case here leave the dock empty and mCurrentControl still
            // pointing at the control that was removed.
            switch (node.Type)
            {
                case DirectoryDisplayItem.NodeType.JobSystem:
                    mCurrentControl = new StatusSystem(node.Name);
                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.JobData:
                    mCurrentControl = new StatusData(node);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.JobVhd:
                    mCurrentControl = new StatusVhdJob(node.Name);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.JobCloud:
                    mCurrentControl = new StatusCloud(node);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.CloudBackup:

                    mCurrentControl = new StatusCloudBackup(node);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.Drive:
                    mCurrentControl = new StatusDrive(node.Path);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.VHD:
                    mCurrentControl = new StatusVhd(node.Path);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.Folder:
                    mCurrentControl = new StatusFolder(node);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;

                case DirectoryDisplayItem.NodeType.Version:
                    mCurrentControl = new StatusVersion(node.Name, node.Path);

                    if (mCurrentControl != null)
                        MainWindow.Instance.gridControlDock.Children.Add(mCurrentControl);
                    break;
            }
        }
        #endregion SetStatusWindow
        #endregion Events
    }
    #endregion DirectorySelectorController
}
