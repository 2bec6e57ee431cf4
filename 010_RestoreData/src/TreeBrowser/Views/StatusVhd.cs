/*
 * Provides the WPF views of a restore tool's tree browser. StatusVhd shows one VHD's details and
 * sends attach, detach and boot-menu requests over the main window's service pipe. Results come
 * back through ActionComplete and StartMenuCreated, which show a status line and start a
 * five-second one-shot timer that restores the buttons and cursor. DeleteVhd removes the VHD file,
 * its tree entry and its record in the VHD list XML files. TargetSelectorView and
 * DirectorySelectorView bind controllers to their lists, and the directory view publishes a static
 * focus callback and expands the tree to the saved selection. MyTreeViewHelper keeps an attached
 * read-only flag true only for the tree item directly under the mouse.
 */
using BackupSettings.TreeBrowser;
namespace RestoreData.TreeBrowser.Views
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using Logging = BackupUtilities.Logging;
    using BackupUtil = BackupUtilities.BackupUtil;
    using BackupJobRepository = RestoreData.DataAccess.BackupJobRepository;
    using VhdRepository = RestoreData.DataAccess.VhdRepository;
    using Resources = RestoreData.Resources;
    using System.Xml;
    using Alphaleonis.Win32.Filesystem;
    using System.Windows.Threading;
    using System.Runtime.InteropServices;
    using System.Reflection;
    using RestoreData.Model;
    using BackupSettings.Model;
    using BackupUtilities;
    using RestoreData.TreeBrowser.Controllers;

    /// <summary>
    /// Interaction logic for StatusVhd.xaml
    /// </summary>
    public partial class StatusVhd : UserControl
    {
        /// <summary>
        /// VHD record looked up by name in the constructor; every handler reads its path, id or
        /// status from it.
        /// </summary>
        private BackupSettings.Model.Vhds mVhd;
        /// <summary>
        /// Replaced by a new timer in each result callback; the matching tick handler stops it on
        /// its first tick.
        /// </summary>
        private DispatcherTimer mStatusTimer;
        /// <summary>
        /// Between a boot click and its result this holds the requested action (true = create);
        /// otherwise it means the boot menu is set on this VHD, which drives the button label and
        /// the YES/NO text.
        /// </summary>
        private bool mCreateMenu = true;

        public StatusVhd(string vhdName)
        {
            this.InitializeComponent();
            try
            {
                // Reloads devices and then indexes the signature lookup with the system VHD job's
                // host; the result is discarded, and any exception from either step is only logged
                // so construction continues.
                MainWindow.Instance.devices.LoadDevices(false, true, false);
                _ = MainWindow.Instance.devices.mDeviceSigLookup[BackupJobRepository.Instance.mJobs[BackupJobRepository.Instance.mSystemVhdJobIndex].VhdHost];
            }
            catch (Exception e)
            {
                MainWindow.Instance.mAppLog.LogError("StatusVhd: Read host device exception error=" + e.Message);
            }
            this.mVhd = VhdRepository.Instance.Lookup(vhdName);
            this.tbVhdName.Text = this.mVhd.VhdPath;
            this.tbVhdStatus.Text = this.mVhd.VhdAttachDisplay;
            this.tbVhdPcName.Text = this.mVhd.VhdPcName;
            this.tbVhdCapacity.Text = this.mVhd.VhdCapacityStr;
            this.tbVhdDate.Text = this.mVhd.VhdDate;
            // The button labels double as state: AttachClick and BootClick compare against these
            // exact strings, so changing the text here changes what the clicks send.
            this.btnAttach.Content = this.mVhd.IsVhdAttached ? "Close VHD" : "Open VHD";
            // Attach is disabled only while attaching, delete is enabled when detached or
            // attaching, and boot only when attached.
            this.btnAttach.IsEnabled = (this.mVhd.VhdAttachStatus != VhdAttachStatus.ATTACHING ? true : false);
            this.btnDelete.IsEnabled = (this.mVhd.VhdAttachStatus == VhdAttachStatus.DETACHED || this.mVhd.VhdAttachStatus == VhdAttachStatus.ATTACHING ? true : false);
            this.btnBoot.IsEnabled = (this.mVhd.VhdAttachStatus == VhdAttachStatus.ATTACHED ? true : false);
            // The menu counts as present when the configured startup boot menu device equals this
            // VHD's path.
            this.mCreateMenu = (BackupConfig.Instance.StartupBootMenuDevice == this.mVhd.VhdPath ? true : false);
            this.btnBoot.Content = this.mCreateMenu ? "Remove Boot Menu" : "Create Boot Menu";
            this.tbMenu.Text = this.mCreateMenu ? "YES" : "NO";
        }

        private void AttachClick(object sender, RoutedEventArgs e)
        {
            // Buttons and the wait cursor stay like this until ActionComplete's timer fires
            // timer_Attach, which restores both.
            this.stackButtons.IsEnabled = false;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            PipeServer.MessageStruct messageInfo = new PipeServer.MessageStruct();
            // For a path E:\img\a.vhd the message is /VHDPATH "E:\img\a.vhd".
            messageInfo.message = "/VHDPATH \"" + this.mVhd.VhdPath + "\"";
            // The current button label selects attach or detach, so the label must be in sync with
            // the real state.
            messageInfo.id = (string)this.btnAttach.Content == "Open VHD" ? PipeServer.MessageFlag.AttachVhd : PipeServer.MessageFlag.DetachVhd;
            MainWindow.Instance.mServicePipe.SendMessage(messageInfo);
            MainWindow.Instance.mAppLog.LogText("Attach_Click: SendMessage=" + ((string)this.btnAttach.Content == "Open VHD" ? "AttachVhd" : "DetachVhd"));
        }

        private void DeleteClick(object sender, RoutedEventArgs e)
        {
            // The click only adds a prompt to the main window's dock grid; nothing is deleted
            // here.
            StatusPrompt statusMessage = new StatusPrompt(null);
            if (statusMessage != null) MainWindow.Instance.gridControlDock.Children.Add(statusMessage);
        }

        private void BootClick(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            PipeServer.MessageStruct messageInfo = new PipeServer.MessageStruct();
            // The product name from the executing assembly's AssemblyProductAttribute is the boot
            // entry description when creating and the only payload when removing.
            string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;
            // The label decides the action: "Create Boot Menu" means create, anything else means
            // remove.
            this.mCreateMenu = (string)this.btnBoot.Content == "Create Boot Menu";
            this.stackButtons.IsEnabled = false;
            if (this.mCreateMenu)
            {
                messageInfo.id = PipeServer.MessageFlag.CreateStartupBootMenu;
                // With product P, path E:\a.vhd and a GPT source device this gives /DESC "P" /VHD
                // "E:\a.vhd" /GPT; on a non-GPT device the /GPT switch is omitted.
                messageInfo.message = $"/DESC \"{product}\" /VHD \"{this.mVhd.VhdPath}\"{(MainWindow.Instance.devices.mSourceDevicePtr.IsGptDevice ? " /GPT" : "")}";
                MainWindow.Instance.mAppLog.LogText("BootClick: SendMessage=CreateStartupBootMenu");
            }
            else
            {
                messageInfo.id = PipeServer.MessageFlag.RemoveStartupBootMenu;
                messageInfo.message = product;
                MainWindow.Instance.mAppLog.LogText("BootClick: SendMessage=RemoveStartupBootMenu");
            }
            MainWindow.Instance.mServicePipe.SendMessage(messageInfo);
        }

        /// <summary>
        /// Treats isAttached as the state after the attempt: a failed detach arrives as attached
        /// and reports a detach error, a failed attach arrives as detached.
        /// </summary>
        public void ActionComplete(bool isAttached, bool error)
        {
            // Passing false marks the current tree item as not displayed and notifies
            // "directoryChanged" so the tree view refreshes.
            DirectorySelectorView.FocusDirectoryTreeCallback(false);
            this.tbVhdStatus.Text = isAttached ? RestoreData.Resources.AppStrings.App_Attached : RestoreData.Resources.AppStrings.App_Detached;
            this.btnAttach.Content = isAttached ? "Close VHD" : "Open VHD";
            // Delete follows the new state: allowed only when detached, while boot is allowed only
            // when attached.
            this.btnDelete.IsEnabled = !isAttached;
            this.btnBoot.IsEnabled = isAttached ? true : false;
            // Buttons stay hidden for the five seconds the status text is shown.
            this.stackButtons.Visibility = Visibility.Hidden;
            this.tbStatus.Foreground = (error ? new SolidColorBrush(System.Windows.Media.Colors.Maroon) : new SolidColorBrush(System.Windows.Media.Colors.Green));
            if(!error)
                this.tbStatus.Text = isAttached ? "VHD successfully attached!" : "VHD successfully detached!";
            else
                this.tbStatus.Text = isAttached ? "Error detaching VHD! Please close any open files." : "Error attaching VHD!";
            this.tbStatus.Visibility = Visibility.Visible;
            // A fresh timer per call; timer_Attach stops it on the first tick, so it fires once.
            this.mStatusTimer = new DispatcherTimer();
            this.mStatusTimer.Interval = TimeSpan.FromSeconds(5);
            this.mStatusTimer.Tick += new System.EventHandler(this.timer_Attach);
            this.mStatusTimer.Start();
        }

        /// <summary>
        /// Undoes what AttachClick and ActionComplete set: re-enables and shows the buttons, hides
        /// the status and clears the wait cursor.
        /// </summary>
        private void timer_Attach(object sender, EventArgs e)
        {
            this.stackButtons.IsEnabled = true;
            this.stackButtons.Visibility = Visibility.Visible;
            this.tbStatus.Visibility = Visibility.Hidden;
            this.mStatusTimer.Stop();
            Mouse.OverrideCursor = null;
        }

        public void StartMenuCreated(bool error, bool remove)
        {
            // Only a success updates the configuration: a create records this VHD as the boot menu
            // device, a remove clears it; a failure leaves it unchanged.
            if ((error == false) && (remove == false))
                BackupConfig.Instance.StartupBootMenuDevice = this.mVhd.VhdPath;
            else if ((error == false) && (remove == true))
                BackupConfig.Instance.StartupBootMenuDevice = string.Empty;
            this.stackButtons.Visibility = Visibility.Hidden;
            this.tbStatus.Foreground = (error ? new SolidColorBrush(System.Windows.Media.Colors.Maroon) : new SolidColorBrush(System.Windows.Media.Colors.Green));
            // mCreateMenu still holds the action chosen in BootClick here, so the message names
            // the right operation.
            if (this.mCreateMenu == true)
                this.tbStatus.Text = error ? "Startup boot menu creation failed!" : "Startup boot menu created successfully!";
            else
                this.tbStatus.Text = error ? "Startup boot menu removal failed!" : "Startup boot menu successfully removed!";
            this.tbStatus.Visibility = Visibility.Visible;
            // After a failure the boot menu keeps its old state, so the flag is flipped to match it.
            if (error)
                this.mCreateMenu = !this.mCreateMenu;
            // One-shot timer; timer_Tick stops it on its first tick and applies the final button
            // state.
            this.mStatusTimer = new DispatcherTimer();
            this.mStatusTimer.Interval = TimeSpan.FromSeconds(5);
            this.mStatusTimer.Tick += new System.EventHandler(this.timer_Tick);
            this.mStatusTimer.Start();
        }

        /// <summary>
        /// Runs once, five seconds after StartMenuCreated, refreshing the drive list before
        /// restoring the controls.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // force device update
            MainWindow.Instance.BrowserUpdateDriveList();
            // After a successful create the button offers removal, and after a successful remove it
            // offers creation; a failure leaves it as it was.
            this.btnBoot.Content = this.mCreateMenu ? "Remove Boot Menu" : "Create Boot Menu";
            // Re-enables the buttons that BootClick disabled.
            this.stackButtons.IsEnabled = true;
            this.stackButtons.Visibility = Visibility.Visible;
            this.tbStatus.Visibility = Visibility.Hidden;
            this.mStatusTimer.Stop();
            // Shows YES when, after the flip on failure, the menu is set on this VHD.
            this.tbMenu.Text = this.mCreateMenu ? "YES" : "NO";
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Deletes the file if present, logging rather than rethrowing any error, then processes
        /// only the first root item that is a VHD job: removes the tree child, drops the matching
        /// record from up to two list files and refocuses the tree.
        /// </summary>
        public void DeleteVhd()
        {
            try
            {
                if (File.Exists(this.mVhd.VhdPath))
                    BackupUtil.DelFile(this.mVhd.VhdPath);
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError($"DeleteVhd: Exception error deleting VHD={ex.Message}");
            }
            foreach (DirectoryDisplayItem vhdlist in DirectorySelectorController.mRootItem)
            {
                if (vhdlist.IsVhdJob)
                {
                    this.RemoveVhdTreeItem(vhdlist);
                    // Get backup vhd path first, then look on the VHD's own drive
                    for (int x = 0; x <= 1; x++)
                    {
                        bool foundMatch = false;
                        // First pass uses the backup's list path; second pass uses the VHD's drive
                        // root, so E:\img\a.vhd gives "E:\" followed by the list file name.
                        string restoreVhdPath = x == 0 ? Logging.GetVhdListPath() : (this.mVhd.VhdPath.Substring(0, 3) + Logging.mVhdListName);
                        if (File.Exists(restoreVhdPath))
                        {
                            XmlDocument xmlDoc = null;
                            using (XmlTextReader xmlReader = new XmlTextReader(restoreVhdPath))
                            {
                                XmlNode xmlNode = null;
                                xmlReader.WhitespaceHandling = WhitespaceHandling.None;
                                // Skips any declaration and whitespace so the document loads from
                                // the root element.
                                xmlReader.MoveToContent();

                                xmlDoc = new XmlDocument();
                                xmlDoc.Load(xmlReader);

                                // Starts at the first "vhd" child and walks following siblings
                                // until one's vhdid equals this VHD's id, ending with null when
                                // none match.
                                xmlNode = xmlDoc.DocumentElement["vhd"];
                                while (xmlNode != null)
                                {
                                    if (xmlNode["vhdid"].InnerText == this.mVhd.VhdId)
                                        break;
                                    xmlNode = xmlNode.NextSibling;
                                }
                                // Only the first matching record is removed in each file.
                                if (xmlNode != null)
                                {
                                    foundMatch = true;
                                    xmlNode.ParentNode.RemoveChild(xmlNode);
                                }
                            }
                            // Saving after the using block lets the reader release the file before
                            // the same path is rewritten; unchanged files are not written.
                            if (foundMatch) xmlDoc.Save(restoreVhdPath);
                        }
                    }
                    // Passing true unchecks the current item, marks its parent for refresh and
                    // selects it, then re-expands the item.
                    DirectorySelectorView.FocusDirectoryTreeCallback(true);
                    // Returning here limits the work to the first VHD-job root item.
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the first child whose Path equals this VHD's path; returning right after the
        /// removal means the loop never advances over the changed collection.
        /// </summary>
        private void RemoveVhdTreeItem(DirectoryDisplayItem vhdlist)
        {
            foreach(DirectoryDisplayItem vhdl in vhdlist.ChildItems)
            { 
                if(vhdl.Path == mVhd.VhdPath)
                {
                    vhdlist.ChildItems.Remove(vhdl);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Interaction logic for TargetSelectorView.xaml
    /// </summary>
    public partial class TargetSelectorView : UserControl
    {
        #region "Properties and Constructor"
        public TargetSelectorController Controller { get; set; }

        public TargetSelectorView()
        {
            // The controller's DeviceConnectedRoutine is hooked before the view is built, so
            // device changes rebind the list.
            Controller = new TargetSelectorController();
            Controller.DeviceConnectedRoutine += ViewUpdateDriveList;
            InitializeComponent();
            
            listTargets.DataContext = Controller.mRestoreTargets;
        }
        #endregion
        #region "Callbacks"
        /// <summary>
        /// Reassigning the DataContext picks up a newly assigned target collection on the
        /// controller.
        /// </summary>
        public void ViewUpdateDriveList()
        {
            listTargets.DataContext = Controller.mRestoreTargets;
        }
        #endregion
    }
    /// <summary>
    /// Interaction logic for DirectorySelectorView.xaml
    /// </summary>
    public partial class DirectorySelectorView : UserControl
    {
        #region "Properties and Constructor"
        public DirectorySelectorController Controller { get; set; }

        public delegate void FocusDelegate(bool parent);
        /// <summary>
        /// Static, so StatusVhd can reach the tree without a reference; each constructor overwrites
        /// it, so only the latest view receives calls.
        /// </summary>
        public static FocusDelegate FocusDirectoryTreeCallback;

        public DirectorySelectorView()
        {
            // The controller gets BringTreeNodeIntoView as its callback for revealing the saved
            // selection.
            Controller = new DirectorySelectorController(BringTreeNodeIntoView);
            FocusDirectoryTreeCallback = new FocusDelegate(FocusDirectoryTree);
            this.DataContext = Controller;
            InitializeComponent();

            // Expansion, selection change and focus inside the tree go to the controller; events
            // already handled are not delivered.
            FolderTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(Controller.ItemExpanded), false);
            FolderTree.AddHandler(TreeView.SelectedItemChangedEvent, new RoutedEventHandler(Controller.ItemSelected), false);
            FolderTree.AddHandler(DirectorySelectorView.GotFocusEvent, new RoutedEventHandler(Controller.ItemClicked), false);
        }
        #endregion
        #region "Callbacks"
        /// <summary>
        /// On load, expands the tree down to the saved selection.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            BringTreeNodeIntoView();
        }

        /// <summary>
        /// A folder check box click: "folderChecked" when now checked, otherwise "folderUnchecked".
        /// </summary>
        private void FolderCheckBox_Click(object sender, RoutedEventArgs e)
        {
            DirectoryDisplayItem item = ((FrameworkElement)sender).DataContext as DirectoryDisplayItem;
            // Clicks whose DataContext is not a DirectoryDisplayItem are ignored.
            if (item == null)
                return;
            Mediator.NotifyColleagues(item.IsChecked == true ? "folderChecked" : "folderUnchecked", item);
        }
        /// <summary>
        /// true refreshes after a removal: unchecks the current item, forces its parent to reload
        /// and selects it, then collapses and re-expands the item; false only marks the item as not
        /// displayed and broadcasts "directoryChanged".
        /// </summary>
        public void FocusDirectoryTree(bool parent)
        {
            FolderTree.Focus();
            if(parent)
            { 
                Controller.mTreeViewItem.IsChecked = false;
                Controller.mTreeViewItem.mIsDisplayed = false;
                if (Controller.mTreeViewItem.mParent != null)
                {
                    Controller.mTreeViewItem.mParent.ContainsDummyItems = true; // Force refresh on parent node
                    Controller.mTreeViewItem.mParent.IsSelected = true; // Display osd directory
                }
                // Collapsing and then expanding makes the expanded state change again even if the
                // item was already expanded.
                Controller.mTreeViewItem.IsExpanded = false;
                Controller.mTreeViewItem.IsExpanded = true;
            }
            else
            {
                Controller.mTreeViewItem.mIsDisplayed = false;
                Mediator.NotifyColleagues("directoryChanged", Controller.mTreeViewItem);
            }
        }
        
        /// <summary>
        /// Does nothing without a controller, without a saved selection, or when the saved name
        /// marks a disconnected drive; otherwise starts from the root item at the saved ItemIndex.
        /// </summary>
        public void BringTreeNodeIntoView()
        {
            if (Controller != null)
            {
                if ((DirectorySelectorController.mSelectedTreeItem != null) && (!DirectorySelectorController.mSelectedTreeItem.Name.Contains("Drive Disconnected")))
                {
                    DirectoryDisplayItem item = DirectorySelectorController.mRootItem[DirectorySelectorController.mSelectedTreeItem.ItemIndex];
                    BringTreeNodeIntoView(item);
                }
            }
        }

        /// <summary>
        /// Recursive walk over non-dummy children: a name match selects the child and stops this
        /// level; a child whose path is contained in the saved path, or that is the current VHD, is
        /// expanded, populated and searched. For saved path C:\a\b, child C:\a matches, so its
        /// children are created and searched. Any exception ends the walk silently.
        /// </summary>
        private void BringTreeNodeIntoView(DirectoryDisplayItem parent)
        {
            try
            {
                foreach (DirectoryDisplayItem child in parent.ChildItems)
                {
                    if (child.mIsDummy == false)
                    {
                        if (child.Name == DirectorySelectorController.mSelectedTreeItem.Name)
                        {
                            // try to expand last item if it was set before
                            if (DirectorySelectorController.mSelectedTreeItem.IsExpanded == true && !child.IsVhd)
                            {
                                Controller.CreateChildNodes(child);
                                child.IsExpanded = true;
                            }
                            parent.IsExpanded = true;
                            child.IsExpanded = false;
                            child.IsSelected = true;
                            break;
                        }
                        else if ((DirectorySelectorController.mSelectedTreeItem.Path != null) && ((DirectorySelectorController.mSelectedTreeItem.Path.Contains(child.Path)) || ((child.IsVhd) && (child.Path == this.Controller.mCurrentVhd))))
                        {
                            parent.IsExpanded = true;
                            child.IsExpanded = true;
                            if ((child.IsFolder) || (child.IsTarget))
                                Controller.CreateChildNodes(child);
                            BringTreeNodeIntoView(child);
                        }
                    }
                }
            }
            catch (Exception) { }
            return;
        }
        #endregion

        #region "Private Methods"
        /// <summary>
        /// Brings an item of an itemscontrol into view by its index
        /// </summary>
        public class MyVirtualizingStackPanel : VirtualizingStackPanel
        {
            /// <summary>
            /// Publically expose BringIndexIntoView.
            /// </summary>
            public void BringIntoView(int index)
            {
                // Exposes the protected BringIndexIntoView so callers can scroll an index into
                // view.
                this.BringIndexIntoView(index);
            }
        }

        /// <summary>
        /// Depth-first search returning the first visual descendant of type T, testing each child
        /// before its subtree; null when none exists.
        /// </summary>
        private T FindVisualChild<T>(Visual visual) where T : Visual
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                Visual child = (Visual)VisualTreeHelper.GetChild(visual, i);
                if (child != null)
                {
                    T correctlyTyped = child as T;
                    if (correctlyTyped != null)
                    {
                        return correctlyTyped;
                    }

                    T descendent = FindVisualChild<T>(child);
                    if (descendent != null)
                    {
                        return descendent;
                    }
                }
            }

            return null;
        }
        #endregion
    }

    /// <summary>
    /// MyTreeViewHelper.IsMouseDirectlyOverItem - attached read-only dependency property
    /// defined for TreeViewItem elements contained within a TreeView control. It is critically
    /// used by the ControlTemplate of the TreeViewItem to perform proper visualization as
    /// the mouse moves over various portions of the control.
    /// </summary>
    public static class MyTreeViewHelper
    {
        #region IsMouseDirectlyOverItemKey Internal Read-Only Dependency Property Key

        /// <summary>
        /// Tree item last reported directly under the mouse; the coerce callback compares every
        /// item against it.
        /// </summary>
        private static TreeViewItem _currentItem = null;

        /// <summary>
        /// The value is computed by the coerce callback whenever the property is invalidated, not
        /// stored.
        /// </summary>
        private static readonly DependencyPropertyKey IsMouseDirectlyOverItemKey = DependencyProperty.RegisterAttachedReadOnly(
          "IsMouseDirectlyOverItem", typeof(Boolean), typeof(MyTreeViewHelper),
            new FrameworkPropertyMetadata(null, CalculateIsMouseDirectlyOverItem));

        #endregion

        // Public attached read-only DependencyProperty
        public static readonly DependencyProperty IsMouseDirectlyOverItemProperty = IsMouseDirectlyOverItemKey.DependencyProperty;
        // Public attached read-only DependencyProperty helper (GET)
        public static Boolean GetIsMouseDirectlyOverItem(DependencyObject obj)
        {
            // Reads the coerced value: true only for the item currently recorded as under the
            // mouse.
            return (Boolean)(obj.GetValue(IsMouseDirectlyOverItemProperty));
        }

        #region Attached Property Changed CallBack Method
        // CoerceValueCallback that calculates the value of the dependency property
        private static Object CalculateIsMouseDirectlyOverItem(DependencyObject item, Object value)
        {
            // true only for the recorded item, so at most one item reports true at a time.
            return item == _currentItem ? true : false;
        }
        #endregion

        #region Routed Events

        // Routed event UpdateOverItem is used so that the item directly being affected
        // by the mouse gets updated before any of its ancestors. This event is raised
        // on every mouse transition event, which hijacks the event processing of the
        // mouse. After the desired processing is done, the event is canceled so that
        // normal mouse actions may continue.

        // Use static constructor to register event handlers at the class level
        // so that they will be processed in RoutingStrategy.Bubble. Tunneling
        // is not desired for these events.
        static MyTreeViewHelper()
        {
            // Class handlers with handledEventsToo true, so enter and leave on any TreeViewItem
            // are seen even when already handled.
            EventManager.RegisterClassHandler(typeof(TreeViewItem), TreeViewItem.MouseEnterEvent, new MouseEventHandler(OnMouseTransition), true);
            EventManager.RegisterClassHandler(typeof(TreeViewItem), TreeViewItem.MouseLeaveEvent, new MouseEventHandler(OnMouseTransition), true);
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UpdateOverItemEvent, new RoutedEventHandler(OnUpdateOverItem));
        }

        static readonly RoutedEvent UpdateOverItemEvent = EventManager.RegisterRoutedEvent(
          "UpdateOverItem", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MyTreeViewHelper));

        // This causes the item to invalidate the IsMouseDirectlyOverItem
        // attached property after the item has handled the routed event.
        static void OnUpdateOverItem(Object sender, RoutedEventArgs args)
        {
            // The first TreeViewItem reached while bubbling from the element under the mouse is
            // the innermost one; marking the event handled stops ancestors from claiming it too.
            _currentItem = sender as TreeViewItem;
            _currentItem.InvalidateProperty(IsMouseDirectlyOverItemProperty);
            args.Handled = true;
        }

        // Mouse event handler for MouseEnter and MouseLeave events.
        static void OnMouseTransition(Object sender, MouseEventArgs args)
        {
            // Need to serialize operations against the dependency property
            // so that the MouseEnter & MouseLeave events on different items
            // don't "cross streams"
            lock (IsMouseDirectlyOverItemProperty)
            {
                // The previous item is cleared and invalidated first so its value recomputes to
                // false.
                if (_currentItem != null)
                {
                    TreeViewItem oldItem = _currentItem;
                    _currentItem = null;
                    oldItem.InvalidateProperty(IsMouseDirectlyOverItemProperty);
                }

                // Raising from the element directly under the mouse lets the event bubble to its
                // nearest TreeViewItem.
                IInputElement item = Mouse.DirectlyOver;
                if (item != null)
                {
                    RoutedEventArgs eventArg = new RoutedEventArgs(UpdateOverItemEvent);
                    item.RaiseEvent(eventArg);
                }
            }
        }

        #endregion
    }
}
