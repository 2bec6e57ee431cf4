using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Windows.Controls;
using BackupUtilities;
using BackupSettings.TreeBrowser;
using System.Drawing;
using System.Windows.Input;
using BackupSettings.Dialogs;
using BackupSettings.Shared;
using System.Collections;
using BackupSettings.Resources;
using System.Windows.Media.Effects;

using RestoreData.TreeBrowser.Controllers;

namespace BackupSettings.TreeBrowser.Controllers
{
	/// <summary>
	/// This class controls the Directory Selector dialog
	/// </summary>
	public class DirectorySelectorController : BaseController, INotifyPropertyChanged
	{
		#region Delegates
		/// <summary>
		/// Called when the selected data total changes; returns the needed size text.
		/// </summary>
		public delegate string DataSelectedDelegate(string dataTotal);

		/// <summary>
		/// Called when a folder is selected in the tree.
		/// </summary>
		public delegate void SetFolderPathNameDelegate(string pathName);
		#endregion

		#region Fields
		/// <summary>
		/// Static callbacks are shared by all instances; either may be null, and each use checks
		/// for it.
		/// </summary>
		public static DataSelectedDelegate mDataSelectedCallback = null;
		public static SetFolderPathNameDelegate mSetFolderPathNameCallback = null;
		private static MainWindow mMainWin = null;
		public static ulong mSelectedFileSize = ulong.MaxValue;
		public static bool mExpandInProcess = false;
		public static bool mIsTabs = false;
		public static IList<DirectoryDisplayItem> mRootItemStatic = null;
		public static bool mPublicJobBrowser = false;
		public static bool mFullTree;

		public DirectoryDisplayItem mTreeViewItem;
		public IList<DirectoryDisplayItem> mRootItem;
		public IList<DirectoryDisplayItem> mRootItemSaved;

		private IList<DirectoryDisplayItem> dataSource;
		/// <summary>
		/// Read once when the instance is created, so mPublicJobBrowser must be set before
		/// construction; the constructor already uses it to list drives.
		/// </summary>
		private bool mJobBrowser = mPublicJobBrowser;
		private string mDisplayTotal = "0.0 B";
		private string mDisplayNeeded = "0.0 B";
		#endregion

		#region Properties
		/// <summary>
		/// Items displayed in the tree.
		/// </summary>
		public IList<DirectoryDisplayItem> DataSource
		{
			get { return dataSource; }
			set
			{
				dataSource = value;
				OnPropertyChanged("DataSource");
			}
		}

		/// <summary>
		/// True when used by the Job Browser.
		/// </summary>
		public bool JobBrowser
		{
			get { return mJobBrowser; }
			set
			{
				if (value == mJobBrowser)
				{
					return;
				}
				mJobBrowser = value;
				OnPropertyChanged("JobBrowser");
			}
		}

		/// <summary>
		/// Display text of the selected total size.
		/// </summary>
		public string DisplayTotal
		{
			get { return mDisplayTotal; }
			set
			{
				if (value == mDisplayTotal)
				{
					return;
				}
				mDisplayTotal = value;
				OnPropertyChanged("DisplayTotal");
			}
		}

		/// <summary>
		/// Display text of the size still needed.
		/// </summary>
		public string DisplayNeeded
		{
			get { return mDisplayNeeded; }
			set
			{
				if (value == mDisplayNeeded)
				{
					return;
				}
				mDisplayNeeded = value;
				OnPropertyChanged("DisplayNeeded");
			}
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of DirectorySelectorController class.
		/// </summary>
		public DirectorySelectorController()
			: base()
		{
			mTreeViewItem = null;

			// Connect this colleague and all other colleagues.
			this.Mediator.AddInstance();
			this.Mediator.Register(this, new string[]
            {
				"fileItemChecked", 
                "folderChecked",
				"folderUnchecked",
				"externalDeviceConnected",
				"getSourceItems",
				"setSourceItems"
            });

			mMainWin = Application.Current.MainWindow as MainWindow;

			mRootItem = null;
			// In tab mode the roots are rebuilt each time; otherwise every instance shares the
			// list cached in mRootItemStatic.
			if (mIsTabs || mRootItemStatic == null)
			{
				try
				{
					mRootItem = new List<DirectoryDisplayItem>();

					if (mRootItemSaved == null)
					{
						// Add libraries folders to display
						DirectoryDisplayItem libraries = new DirectoryDisplayItem(true, true);
						libraries.Name = AppStrings.Ssd_SpecLibraries;
						libraries.Path = ScanningForDataExclusion.Inst.LIBRARY_ICON;
						mRootItem.Add(libraries);

						// Update tree with special folder list
						libraries.ChildItems.Clear();
						foreach (DirectoryDisplayItem ddi in ScanningForDataExclusion.Inst.GetSpecialFolderList().Select(
							x => new DirectoryDisplayItem(false, true)
							{
								Name = x.mDisplayName,
								Path = x.mDirInfo.FullName
							})
							)
						{
							ddi.mParent = libraries;
							libraries.ChildItems.Add(ddi);
						}
						libraries.ContainsDummyItems = false;

						// Copied before the drives node is added, so it holds only the libraries
						// node, which is what the non-full view shows.
						mRootItemSaved = new List<DirectoryDisplayItem>(mRootItem);
					}
					else
					{
						mRootItem.Add(mRootItemSaved[0]);
					}

					// Add the drives to the display.
					DirectoryDisplayItem sourceDrives = new DirectoryDisplayItem(true, false);
					sourceDrives.Name = AppStrings.ItemBrowser_NodeSource;
					sourceDrives.Path = ScanningForDataExclusion.Inst.DRIVES_ICON;
					mRootItem.Add(sourceDrives);

					// Update tree with drive list
					sourceDrives.ChildItems.Clear();
					foreach (DirectoryDisplayItem ddi in FileSystemDataService.GetSourceDrives(JobBrowser).Select(
						x => new DirectoryDisplayItem(false)
						{
							Name = x.Name,
							Path = x.FullName
						}))
					{
						// Drive paths still end with a backslash here, so an excluded drive
						// appears in the table as e.g. "C:\*.*".
						if (!ScanningForDataExclusion.Inst.mExludedPaths.Contains(ddi.Path + "*.*"))
						{
							ddi.mParent = sourceDrives;
							// The trailing backslash is dropped so child paths built as Path +
							// "\\" do not double it; the name becomes "Label (C:)".
							if (ddi.Path[ddi.Path.Length - 1] == '\\')
							{
								ddi.Path = ddi.Path.Remove(ddi.Path.Length - 1, 1);
								ddi.Name = new Alphaleonis.Win32.Filesystem.DriveInfo(ddi.Path).VolumeLabel + " (" + ddi.Path.Substring(0, 2) + ")";
							}
							sourceDrives.ChildItems.Add(ddi);
						}
					}
					sourceDrives.ContainsDummyItems = false;

					mRootItemStatic = mRootItem;
				}
				catch (Exception e)
				{
					MainWindow.mAppLog.LogError("DirectorySelectorController: Libraries error=" + e.Message);
				}
			}
			else
			{
				mRootItem = mRootItemStatic;
			}

			try
			{
				// If the caller has selected Full Tree view, then display full drive list
				if (mFullTree)
				{
					// Display libraries and drive list
					DataSource = mRootItem;
				}
				else
				{
					// Else, display libraries only
					DataSource = mRootItemSaved;
				}

				// Update size displays
				DisplayTotal = ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize();
				// Needed is the exclusion total less the selected total, floored at zero. A 10 GB
				// total with 4 GB selected shows 6 GB; a 4 GB total with 10 GB selected shows "0.0
				// B".
				if (ScanningForDataExclusion.Inst.mExclusionTotal > ScanningForDataExclusion.Inst.mSelectedTotal)
				{
					DisplayNeeded = (ScanningForDataExclusion.Inst.mExclusionTotal - ScanningForDataExclusion.Inst.mSelectedTotal).ToFileSize();
				}
				else
				{
					DisplayNeeded = "0.0 B";
				}
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("DirectorySelectorController: Exception error=" + e.Message);
			}
		}
		#endregion

		/// <summary>
		/// Updates Drive List
		/// </summary>
		public void ControllerUpdateDriveList()
		{
			// Update drive list
			IEnumerable<DirectoryDisplayItem> drives = FileSystemDataService.GetSourceDrives(JobBrowser).Select(
				x => new DirectoryDisplayItem(false)
				{
					Name = x.Name,
					Path = x.FullName,
				}).Where(x => !ScanningForDataExclusion.Inst.mExludedPaths.Contains(x.Path + "*.*")).ToList();

			// Drive items are shaped as in the constructor so they match the existing nodes.
			foreach (DirectoryDisplayItem ddi in drives)
			{
				ddi.mParent = mRootItem[1];
				if (ddi.Path[ddi.Path.Length - 1] == '\\')
				{
					ddi.Path = ddi.Path.Remove(ddi.Path.Length - 1, 1);
					ddi.Name = new Alphaleonis.Win32.Filesystem.DriveInfo(ddi.Path).VolumeLabel + " (" + ddi.Path.Substring(0, 2) + ")";
				}
			}

			// Update tree with NEW drive list
			foreach (DirectoryDisplayItem ddi in drives)
			{
				bool addDrive = false;
				// Drives are matched by Name only.
				for (int i = 0; i < mRootItem[1].ChildItems.Count; ++i)
				{
					if (mRootItem[1].ChildItems[i].Name == ddi.Name)
					{
						addDrive = true;
						break;
					}
				}
				if (addDrive == false)
				{
					mRootItem[1].ChildItems.Add(ddi);
				}
			}
			// Update tree with DELETED drive list
			for (int i = 0; i < mRootItem[1].ChildItems.Count; ++i)
			{
				bool deleteDriveItem = false;
				foreach (DirectoryDisplayItem ddi in drives)
				{
					if (ddi.Name == mRootItem[1].ChildItems[i].Name)
					{
						deleteDriveItem = true;
						break;
					}
				}
				if (deleteDriveItem == false)
				{
					// i is stepped back after a removal so the item that moves into this slot is
					// still examined.
					mRootItem[1].ChildItems.Remove(mRootItem[1].ChildItems[i--]);
				}
			}
		}

		/// <summary>
		/// Event Handler:
		///		Checkbox item selected
		///	Routed event handler.
		/// <param name="sender">Sender.</param>
		/// <param name="e">Routed event arguments.</param>
		/// </summary>
		public void ItemSelected(object sender, RoutedEventArgs e)
		{
			DirectoryDisplayItem treeItem;
			try
			{
				treeItem = (e.OriginalSource as TreeView).SelectedItem as DirectoryDisplayItem;
				// Reselecting the current node sends no notification.
				if (mTreeViewItem == null || treeItem != mTreeViewItem)
				{
					mTreeViewItem = treeItem;

					// Method GUI control data from other thread
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send,
					new ThreadStart(() =>
					{
						// This additional step is to select the file tab for the correct tree node.
						if (mSetFolderPathNameCallback != null)
						{
							mSetFolderPathNameCallback(treeItem.Path);
						}

						// Notify Mediattor receipents
						global::BackupSettings.TreeBrowser.Mediator.NotifyColleagues("directoryChanged", mTreeViewItem);
					}));
				}
			}
			catch (Exception v)
			{
				MainWindow.mAppLog.LogError("ItemSelected: Exception error=" + v.Message);
			}
			finally
			{
				// Mark event as handled so that it gets handled by parent directory item
				e.Handled = true;
			}
		}

		/// <summary>
		/// Event Handler:
		///		Directory Item expanded
		///	When the item is a directory if it is dirty or not loaded yet it will get real items before
		///	letting the event finish.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Routed event arguments.</param>
		public void ItemExpanded(object sender, RoutedEventArgs e)
		{
			try
			{
				// As this is typically in the background we'll set the wait cursor
				Mouse.OverrideCursor = Cursors.Wait;

				TreeViewItem treeItem = (TreeViewItem)e.OriginalSource;
				DirectoryDisplayItem displayItem = (DirectoryDisplayItem)treeItem.Header;
				if (displayItem != null)
				{
					if (displayItem.ContainsDummyItems)
					{
						displayItem.ChildItems.Clear(); // remove the dummy items from the collection

						if (displayItem.IsEnabled == true)
						{
							MainWindow.mAppLog.LogText("ItemExpanded: GetChildDirectories -> " + displayItem.Path);
							IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> children = FileSystemDataService.GetChildDirectories(displayItem.Path + "\\");
							if (children != null)
							{
								// Adding children can change the parent's three-state value, so it
								// is saved here and restored after the loop.
								bool? checkedStatus = displayItem.IsChecked;
								mExpandInProcess = true;

								foreach (DirectoryDisplayItem child in children.Select(
									x => new DirectoryDisplayItem(false, displayItem.IsLibraryItem)
									{
										Name = x.Name,
										Path = x.FullName,
										Attrib = x.Attributes
									}))
								{
									try
									{
										// Junctions and symbolic links are not listed, so the tree
										// never follows them.
										if ((child.Attrib & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
										{
											continue;
										}

										MainWindow.mAppLog.LogText("ItemExpanded: Folder to add=" + child.Path);

										// Check to see if folder is in the Scanning for Data exclusion List (whole or part)
										if (ScanningForDataExclusion.Inst.mExludedPaths != null && ScanningForDataExclusion.Inst.mExludedPaths.Contains(child.Path.ToUpper()))
										{
											// If fully excluded, then allow user to select but display folder as disabled
											if ((bool)ScanningForDataExclusion.Inst.mExludedPaths[child.Path.ToUpper()])
											{
												MainWindow.mAppLog.LogText("ItemExpanded: Folder disabled=" + child.Path);
												child.IsEnabled = false;
											}
											else
											{
												// Else, if not fully in exclusion list, then do not allow user to select folder
												MainWindow.mAppLog.LogText("ItemExpanded: Folder excluded=" + child.Path);
												continue;
											}
										}

										BackupUtilities.NativeMethods.SHFILEINFO shfi = new BackupUtilities.NativeMethods.SHFILEINFO();
										// The shell display name replaces the raw name only when
										// the call succeeds.
										if (BackupUtilities.NativeMethods.SHGetFileInfo(child.Path, (uint)FileAttributes.Normal, out shfi, (uint)Marshal.SizeOf(typeof(BackupUtilities.NativeMethods.SHFILEINFO)),
											(uint)NativeMethods.FileInfoFlags.SHGFI_DISPLAYNAME) != 0)
										{
											child.Name = shfi.szDisplayName;
										}

										child.mParent = displayItem;
										// A fully checked folder passes its tick to children
										// loaded later.
										if (displayItem.IsChecked == true)
										{
											child.IsChecked = true;
										}
										displayItem.ChildItems.Add(child);
									}
									catch (Exception x)
									{
										MainWindow.mAppLog.LogError("ItemExpanded: Child item error=" + x.Message + " Name=" + child.Name);
									}
								}

								if (displayItem.IsChecked != checkedStatus)
								{
									displayItem.IsChecked = checkedStatus;
								}

								// When the child list comes back null, the dummies are already
								// gone but the flag stays set, so the next expand tries again.
								displayItem.ContainsDummyItems = false;
							}
						}
					}
				}

				mExpandInProcess = false;
				Mouse.OverrideCursor = null;
			}
			catch (Exception ex)
			{
				MainWindow.mAppLog.LogError("ItemExpanded: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// Receieve notifications message on new dataset loaded and update View
		/// </summary>
		/// <param name="message">A string of the broadcast user message</param>
		/// <param name="args">An object to accommodate a variable argument list</param>
		public override void MessageNotification(string message, object args)
		{
			// Message: fileItemChecked
			if (message == "fileItemChecked")
			{
				try
				{
					if (mTreeViewItem != null)
					{
						FileDisplayItem item = args as FileDisplayItem;

						// If Job Browser, evaluate if a any items are selected
						if (JobBrowser)
						{
							Thread newThread = new Thread(delegate () { Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
								new ThreadStart(() =>
								{
									// Posted at Background priority, so it runs after the current
									// check change has been applied. Backup stays enabled unless
									// both roots and this file are unchecked.
									BackupJobBrowser.IsSourceItemsChecked = !(mRootItem[0].IsChecked == false && mRootItem[1].IsChecked == false && item.IsChecked == false) ? true : false;
									BackupJobBrowser.mInst.btnBackup.DataContext = BackupJobBrowser.IsSourceItemsChecked;
									BackupJobBrowser.mInst.btnOK.DataContext = BackupJobBrowser.IsSourceItemsChecked;
								}));
							});
							newThread.Start();
						}

						// Evaluate State of File selected: checked or unchecked
						if (item.IsChecked == true)
						{
							// mSelectedFiles is keyed by file name, so a repeated tick of the same
							// file changes nothing.
							if (!mTreeViewItem.mSelectedFiles.Contains(item.Info.Name))
							{
								mTreeViewItem.mSelectedFiles.Add(item.Info.Name, item);
								// Holds the size of the file just toggled, not a running total.
								mSelectedFileSize = (ulong)item.Info.Length;
								// When every listed file is ticked the folder becomes fully
								// checked; otherwise it is partial (null).
								if (mTreeViewItem.mSelectedFiles.Count == FileSelectorController.mFileCount)
								{
									mTreeViewItem.FileChecked(true, true, (ulong)item.Info.Length);
								}
								else
								{
									mTreeViewItem.FileChecked(null, true, (ulong)item.Info.Length);
								}
							}
						}
						else
						{
							if (mTreeViewItem.mSelectedFiles.Contains(item.Info.Name))
							{
								mTreeViewItem.mSelectedFiles.Remove(item.Info.Name);
								mSelectedFileSize = (ulong)item.Info.Length;
								// Removing the last ticked file unchecks a folder that was checked
								// or partial.
								if (mTreeViewItem.mSelectedFiles.Count == 0 && (mTreeViewItem.IsChecked == true || mTreeViewItem.IsChecked == null))
								{
									mTreeViewItem.FileChecked(false, false, (ulong)item.Info.Length);
								}
								else
								{
									mTreeViewItem.FileChecked(null, false, (ulong)item.Info.Length);
								}
							}
						}

						if (JobBrowser)
						{
							BackupJobBrowser.IsSourceItemsChecked = !(mRootItem[0].IsChecked == false && mRootItem[1].IsChecked == false) ? true : false;
						}

						// Update Size text for Items Selected and Loaded
						DisplayTotal = ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize();
						if (mDataSelectedCallback != null)
						{
							DisplayNeeded = mDataSelectedCallback(DisplayTotal);
						}
					}
				}
				catch (Exception e)
				{
					MainWindow.mAppLog.LogError("MessageNotification: FileItemChecked error=" + e.Message);
				}
			}

			// Message: folderChecked or folderUnchecked
			else if (message == "folderChecked" || message == "folderUnchecked")
			{
				try
				{
					if (JobBrowser)
					{
						BackupJobBrowser.IsSourceItemsChecked = !(mRootItem[0].IsChecked == false && mRootItem[1].IsChecked == false) ? true : false;
						BackupJobBrowser.mInst.btnBackup.DataContext = BackupJobBrowser.IsSourceItemsChecked;
						BackupJobBrowser.mInst.btnOK.DataContext = BackupJobBrowser.IsSourceItemsChecked;
					}

					// Update Size text for Items Selected and Loaded
					DisplayTotal = ScanningForDataExclusion.Inst.mSelectedTotal.ToFileSize();
					if (mDataSelectedCallback != null)
					{
						DisplayNeeded = mDataSelectedCallback(DisplayTotal);
					}
				}
				catch (Exception e)
				{
					if (message == "folderChecked")
					{
						MainWindow.mAppLog.LogError("MessageNotification: FolderChecked error=" + e.Message);
					}
					else
					{
						MainWindow.mAppLog.LogError("MessageNotification: FolderUnchecked error=" + e.Message);
					}
				}
			}

			// Message: externalDeviceConnected
			else if (message == "externalDeviceConnected")
			{
				try
				{
					// Update Browser file list when new drive is connected
					ControllerUpdateDriveList();
				}
				catch (Exception e)
				{
					MainWindow.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + e.Message);
				}
			}
		}

		/// <summary>
		/// Recursively Search TreeView nodes that are marked as Selected returns a list of selected items
		/// </summary>
		/// <param name="ddi">Current Directory display item.</param>
		/// <param name="rootItem">Current item is a root item.</param>
		/// <param name="backupItem">List of selected items.</param>
		private void RecurseSelectedTreeNodes(DirectoryDisplayItem ddi, bool rootItem, ref List<string> backupItem)
		{
			try
			{
				// If folder is unselected, then no need to recurse and search contents of folder
				if (ddi.IsChecked == false)
				{
					return;
				}

				// Iterate contents of folder and recursively find selected items, only if items are already expanded,
				// else the entire folder is checked and added to source list.
				if (ddi.IsChecked == null || rootItem)
				{
					for (int i = 0; ddi.ChildItems != null && i < ddi.ChildItems.Count; ++i)
					{
						// Placeholder children of unopened folders carry no selection.
						if (ddi.ChildItems[i].mIsDummy == false)
						{
							RecurseSelectedTreeNodes(ddi.ChildItems[i], false, ref backupItem);
						}
					}
				}

				// If a folder is checked but not all files in the folder are checked or the folder is not
				// checked and has a list of selected files
				if (ddi.IsChecked == null && ddi.mSelectedFiles.Count > 0)
				{
					foreach (FileDisplayItem file in ddi.GetSelectedFiles())
					{
						backupItem.Add(ddi.Path + "\\" + file.Info.Name);
						MainWindow.mAppLog.LogText("RecurseSelectedTreeNodes: File added to backup item=" + ddi.Path + "\\" + file.Info.Name);
					}
				}

				// If a folder is checked then add it and all contents (folders and files) to the backup list
				if (ddi.IsChecked == true && !rootItem)
				{
					backupItem.Add(ddi.Path + "\\" + "*.*");
					MainWindow.mAppLog.LogText("RecurseSelectedTreeNodes: Folder added to backup item=" + ddi.Path + "\\" + "*.*");
				}
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("RecurseSelectedTreeNodes: Exception=" + e.Message);
			}
		}

		/// <summary>
		/// For invoking an instance method.
		/// </summary>
		public override List<string> GetSourceTreeItems()
		{
			List<string> backupItems = new List<string>();
			// Passing true for a root makes the search always descend into its children and never
			// add a "*.*" entry for the root itself.
			RecurseSelectedTreeNodes(mRootItem[0], true, ref backupItems);

			List<string> driveItems = new List<string>();
			RecurseSelectedTreeNodes(mRootItem[1], true, ref driveItems);

			// Union also drops duplicate entries; drive entries come first.
			return driveItems.Union(backupItems).ToList();
		}

		/// <summary>
		/// Expand and select a Tree node, if selected
		/// </summary>
		/// <param name="ddi">Current Directory display item.</param>
		/// <param name="items">Selected target items.</param>
		/// <param name="path">Path of the target item.</param>
		/// <param name="isFile">Target item is a file.</param>
		/// <returns>True if a match was found.</returns>
		private bool SetSelectedTreeNodesAsChecked(DirectoryDisplayItem ddi, List<string> items, string path, bool isFile)
		{
			try
			{
				// Search for selected directory
				if (ddi.Path == path && !isFile)
				{
					// A matched folder is checked as a whole, so its contents are not loaded.
					ddi.IsChecked = true;

					return true;
				}

				// Default directory as unselected
				if (isFile)
				{
					// A file target leaves its folders partially checked rather than wholly
					// checked.
					ddi.IsChecked = null;
				}

				Mouse.OverrideCursor = Cursors.Wait;

				if (ddi.ContainsDummyItems)
				{
					ddi.ChildItems.Clear(); // remove the dummy items from the collection
				}

				// Check for target file or directory and expand tree, if found.
				// Continue searching for the target items
				IList<Alphaleonis.Win32.Filesystem.DirectoryInfo> dirList = FileSystemDataService.GetChildDirectories(ddi.Path + "\\");
				if (dirList != null)
				{
					foreach (DirectoryDisplayItem child in dirList.Select(
						x => new DirectoryDisplayItem(false, ddi.IsLibraryItem)
						{
							Name = x.Name,
							Path = x.FullName,
							Attrib = x.Attributes
						}))
					{
						try
						{
							if ((child.Attrib & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
							{
								continue;
							}

							// The child is added before matching, so it stays in the tree even
							// when matching against the saved entries throws.
							child.mParent = ddi;
							ddi.ChildItems.Add(child);

							// Takes the saved entry up to the first backslash at or after the end
							// of this child's path, so "C:\Data\Ab\*.*" does not match child
							// "C:\Data\A". Example: entry "C:\Data\A\*.*" and child "C:\Data\A"
							// (length 9). The search starts at index 8 and finds the backslash at
							// 9, giving the prefix "C:\Data\A", which equals the child. For "*.*"
							// entries the search limit is the entry length minus 4, the backslash
							// before "*.*". For files the limit is the last backslash. If no
							// backslash follows, IndexOf returns -1 and Substring throws, which
							// the child catch below logs.
							string foundItem = items.FirstOrDefault(o => ((o.Substring(0, o.IndexOf('\\',
												Math.Min(child.Path.Length, o[o.Length - 1] == '*' ? o.Length - 4 : o.LastIndexOf('\\')) - 1))).Equals(child.Path)));
							if (foundItem != null)
							{
								// Found one of the saved items that match this node, so it gets selected.
								if (foundItem[foundItem.Length - 1] == '*')
								{
									// Strips the trailing "\*.*" so the recursive call targets the
									// folder itself and checks it when it reaches it.
									SetSelectedTreeNodesAsChecked(child, items, foundItem.Remove(foundItem.Length - 4, 4), false);
								}
								else
								{
									// A file entry passes the full file path; folders on the way
									// stay partially checked and get their files loaded.
									SetSelectedTreeNodesAsChecked(child, items, foundItem, true);
								}
							}
						}
						catch (Exception x)
						{
							MainWindow.mAppLog.LogError("SetSelectedTreeNodesAsChecked: Child item error=" + x.Message + " Name=" + child.Name);
						}
					}

					ddi.ContainsDummyItems = false;
				}

				// Files are listed only in the folder that directly holds the target file, or in
				// any folder left partially checked, so their picked files can be restored.
				if ((isFile && Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(path) == ddi.Path) || ddi.IsChecked == null)
				{
					IList<Alphaleonis.Win32.Filesystem.FileInfo> fileList = FileSystemDataService.GetChildFiles(ddi.Path + "\\");
					if (fileList != null)
					{
						// Every file is built as checked; only those matching the target or a
						// saved entry go into mSelectedFiles, which is what records the selection.
						foreach (FileDisplayItem child in fileList.Select(
							x => new FileDisplayItem() { Info = x, IsChecked = true }))
						{
							try
							{
								// If Reparse Point, then skip
								if ((child.Info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
								{
									continue;
								}

								if (child.Info.FullName == path)
								{
									ddi.mSelectedFiles.Add(child.Info.Name, child);
								}
								else
								{
									// Only a saved entry equal to the file path selects the file.
									string foundItem = items.FirstOrDefault(o => o.Equals(child.Info.FullName));

									if (foundItem != null)
									{
										ddi.mSelectedFiles.Add(child.Info.Name, child);
									}
								}
							}
							catch (Exception x)
							{
								MainWindow.mAppLog.LogError("SetSelectedTreeNodesAsChecked: Child item error=" + x.Message + " Name=" + child.Info.Name);
							}
						}
					}
				}

				mExpandInProcess = false;
				Mouse.OverrideCursor = null;
			}
			catch (Exception e)
			{
				MainWindow.mAppLog.LogError("SetSelectedTreeNodesAsChecked: Exception=" + e.Message);
			}

			return false;
		}

		/// <summary>
		/// For invoking an instance method.
		/// </summary>
		/// <param name="items">List of selected files and folders.</param>
		public override void SetSourceTreeItems(List<string> items)
		{
			for (int i = 0; i < mRootItem[0].ChildItems.Count; ++i)
			{
				foreach (string item in items)
				{
					if (item.Contains(mRootItem[0].ChildItems[i].Path + "\\"))
					{
						// Passes the entry up to its last backslash: for "X\*.*" this is folder X,
						// for a file it is the file's folder. Contains is a substring test, and
						// only the first entry found under each top node starts a restore. That
						// call searches all entries for the remaining matches.
						SetSelectedTreeNodesAsChecked(mRootItem[0].ChildItems[i], items, item.Substring(0, item.LastIndexOf('\\')), item.EndsWith("*.*") == false);
						break;
					}
				}
			}

			for (int i = 0; i < mRootItem[1].ChildItems.Count; ++i)
			{
				foreach (string item in items)
				{
					if (item.Contains(mRootItem[1].ChildItems[i].Path))
					{
						SetSelectedTreeNodesAsChecked(mRootItem[1].ChildItems[i], items, item.Substring(0, item.LastIndexOf('\\')), item.EndsWith("*.*") == false);
						break;
					}
				}
			}
		}
	}
}
