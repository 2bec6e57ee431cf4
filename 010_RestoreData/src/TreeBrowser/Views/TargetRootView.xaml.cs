/*
 * Code-behind for the destination tree, which browses target locations and lets the user create a
 * folder under a chosen node. The constructor builds a TargetRootController, stored in a static
 * property, and gives it callbacks into this view for expanding a path, opening the create-folder
 * box and toggling the system pane. Right-clicking selects the node under the pointer. The context
 * menu's "Create Folder" item then opens a name box, and its OK button posts the name to
 * colleagues through Mediator. BringTreeNodeIntoView walks down the tree level by level and
 * expands each node on the way to a target path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using RestoreData.TreeBrowser.Controllers;
using RestoreData.DataAccess;
using System.Collections.Generic;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for TargetRootView.xaml
    /// </summary>
    public partial class TargetRootView : UserControl
    {
        /// <summary>
        /// Static, so the most recently built view's controller replaces any earlier one.
        /// </summary>
        public static TargetRootController Controller { get; set; }

        public TargetRootView()
        {
            try
            {
                Controller = new TargetRootController();
                Controller.mExpandTargetPathCallback = new TargetRootController.ExpandTargetPathDelegate(BringTreeNodeIntoView);
                Controller.mCreateFolderCallback     = new TargetRootController.CreateFolderDelegate(ExpandCreateFolderControl);
                Controller.mEnableSystemPane         = new TargetRootController.EnableSystemPaneDelegate(EnableSystemPane);
            }
            catch(Exception e)
            {
                MainWindow.Instance.mAppLog.LogError("TargetRootView: Exception error=" + e.Message);
            }

            
            // Set before InitializeComponent so the XAML bindings resolve against the controller
            // as soon as they are created.
            DataContext = Controller;
            InitializeComponent();
            // Attach Tree View event handlers
            TargetTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(Controller.ItemExpanded));
            // Selection changes reach the controller, which supplies the CurrentItem used by the
            // create-folder menu.
            TargetTree.AddHandler(TreeView.SelectedItemChangedEvent, new RoutedEventHandler(Controller.ItemSelected));
            TargetTree.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Get child control from the context menu template
            TextBox myTextBox = (TextBox)contextMenu.Template.FindName("MyTextBox", contextMenu);
            if (myTextBox != null)
            {
                // Receivers of "createTargetRootFolder" get the typed folder name; the box is then
                // cleared and the menu closed.
                Mediator.NotifyColleagues("createTargetRootFolder", myTextBox.Text);
                myTextBox.Text = string.Empty;
                contextMenu.IsOpen = false;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            contextMenu.IsOpen = false;
        }

        /// <summary>
        /// "Create Folder" opens the name box for the node selected in the destination tree.
        /// </summary>
        private void menuCreateFolder_Click(object sender, RoutedEventArgs e)
        {
            // Calls ExpandCreateFolderControl through the callback set in the constructor.
            if (Controller.CurrentItem != null)
                Controller.mCreateFolderCallback?.Invoke(Controller.CurrentItem);
        }

        private void TargetTree_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeNode = new TreeViewItem();
            // iteratively traverse the visual tree
            var depObj = VisualTreeHelper.GetParent(e.OriginalSource as UIElement) as UIElement;
            while (depObj != null && !(depObj is TreeViewItem))
                depObj = VisualTreeHelper.GetParent(depObj) as UIElement;
            if (depObj != null)
            {
                (depObj as TreeViewItem).IsSelected = true;
                (depObj as TreeViewItem).Focus();
            }



        }

        public void EnableSystemPane(bool enable)
        {
            // The row receives a plain boolean as its DataContext, for its XAML bindings to read.
            rowSystem.DataContext = (enable ? true : false);
        }

        public void ExpandCreateFolderControl(TargetDisplayItem tdi)
        {
            // Disables the menu item while the name box is open; OnContextMenuOpening enables it
            // again.
            menuCreateFolder.IsEnabled = false;
            StackPanel inputBox = (StackPanel)contextMenu.Template.FindName("InputBox", contextMenu);
            if (inputBox != null)
                inputBox.Visibility = Visibility.Visible;
            TextBox myTextBox = (TextBox)contextMenu.Template.FindName("MyTextBox", contextMenu);
            // Unlike InputBox, the text box is used without a null check.
            myTextBox.Focus();
        }

        private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Each opening resets the menu: the item is enabled again and the name box is
            // collapsed.
            menuCreateFolder.IsEnabled = true;

            StackPanel inputBox = (StackPanel)contextMenu.Template.FindName("InputBox", contextMenu);
            if (inputBox != null)
                inputBox.Visibility = Visibility.Collapsed;
        }

        public void BringTreeNodeIntoView(string target, int tabCount)
        {
            // Starts the recursive search at the tree root.
            BringTreeNodeIntoView(TargetTree, target);
        }

        /// <summary>
        /// Expands one level at a time toward the target. Example: for target "C:\Data\Docs", the
        /// item "C:\" is contained in it, so it is expanded and searched; "C:\Data" becomes
        /// "C:\Data\" and is also contained; "C:\Data\Docs" is an exact match, so it is expanded,
        /// marked as root level and scrolled into view.
        /// </summary>
        public void BringTreeNodeIntoView(ItemsControl container, string target)
        {
            try
            {
                if (container != null)
                {
                    // Templates are applied and the layout is updated so that the items presenter
                    // exists and child containers can be fetched for a node that was only just
                    // expanded.
                    container.ApplyTemplate();
                    ItemsPresenter itemsPresenter = (ItemsPresenter)container.Template.FindName("ItemsHost", container);
                    if (itemsPresenter != null)
                    {
                        itemsPresenter.ApplyTemplate();
                    }
                    else
                    {
                        itemsPresenter = this.FindVisualChild<ItemsPresenter>(container);
                        if (itemsPresenter == null)
                        {
                            container.UpdateLayout();
                            itemsPresenter = this.FindVisualChild<ItemsPresenter>(container);
                        }
                    }
               
                    // The panel holding the item containers is the presenter's first visual child.
                    Panel itemsHostPanel = (Panel)VisualTreeHelper.GetChild(itemsPresenter, 0);

                    var itemsHost = itemsHostPanel.Children;

                    // The cast succeeds only when the host panel is MyVirtualizingStackPanel.
                    var virtualizingPanel = itemsHostPanel as MyVirtualizingStackPanel;
                    for (int i = 0, count = container.Items.Count; i < count; i++)
                    {
                        TreeViewItem item;

                        if (virtualizingPanel != null)
                        {
                            // Returns null for items whose containers have not been generated;
                            // those items are skipped.
                            item = (TreeViewItem) container.ItemContainerGenerator.ContainerFromIndex(i);
                        }
                        else
                        {
                            item = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
                        }

                        if(item != null)
                        {
                            // Placeholder (dummy) children are skipped.
                            if (item != null && !((TargetDisplayItem)(item.Header)).mIsDummy.GetValueOrDefault())
                            {
                                if( ((TargetDisplayItem)(item.Header)).Path == target)
                                {
                                    // expand & hilite
                                    ((TargetDisplayItem)(item.Header)).IsExpanded = true;
                                    ((TargetDisplayItem)(item.Header)).IsRootLevel = true;

                                    item.BringIntoView();
                                    break;
                                }

                               string targetHeader = ((TargetDisplayItem)(item.Header)).Path;
                                // Adds a trailing backslash so that "C:\Data" does not match
                                // "C:\Database"; an empty Path throws here, and the catch below
                                // ends the search.
                                if (targetHeader[targetHeader.Length - 1] != '\\')
                                    targetHeader += "\\";
                                // "Network\\" is a special case as we can't construct a path from it
                                if (target.Contains(targetHeader) || targetHeader.Equals("Network\\"))
                                {
                                    ((TargetDisplayItem)(item.Header)).IsExpanded = true;
                                    BringTreeNodeIntoView(item, target);
                                    // Only the first matching child is followed at each level.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.Instance.mAppLog.LogError("BringTreeViewItemIntoView: Exception error=" + e.Message);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first descendant of type T, or null if
        /// there is none.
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

        /// <summary>
        /// Makes the protected BringIndexIntoView of VirtualizingStackPanel callable from outside
        /// the panel.
        /// </summary>
        public class MyVirtualizingStackPanel : VirtualizingStackPanel
        {
            public void BringIntoView(int index)
            {
                BringIndexIntoView(index);
            }
        }
    }
}
