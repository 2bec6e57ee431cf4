/*
 * Shows a status panel for a backup version folder: its type, display name, path, and folder, file
 * and byte totals. The constructor fills the text fields and starts a background thread that walks
 * the path with GetFolderSize, then posts the totals to the UI through the dispatcher unless the
 * walk was aborted. A static AutoResetEvent admits one sizing walk at a time across all panels,
 * and the static mAbortSizing flag, checked during the walk, ends it early. Deleting goes through
 * a docked StatusPrompt, and DeleteFolder removes the directory and then the matching version node
 * from its data-job root.
 */
#region USING DIRECTIVES

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;

using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using RestoreData.TreeBrowser;
using RestoreData.TreeBrowser.Controllers;

#endregion

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Build a version or complete view
    /// </summary>
    public partial class StatusVersion : UserControl
    {
        /// <summary>
        /// Monitors whether folder sizing is in progress
        /// </summary>
        private static AutoResetEvent SizingInProgress = new AutoResetEvent(true);
        /// <summary>
        /// Allows folder sizing to be prematurely interrupted
        /// </summary>
        public static Boolean mAbortSizing = false;

        /// <summary>
        /// This is the full path of the version. DeleteFolder removes it, and RemoveVersionTreeItem
        /// matches tree nodes against it.
        /// </summary>
        private String mFolderName = String.Empty;

        /// <summary>
        /// folder information and status
        /// </summary>
        /// <param name="folderName">display name of the version</param>
        /// <param name="folderPath">complete path of the folder</param>
        public StatusVersion( String folderName, String folderPath )
        {
            mFolderName = folderPath;
            // This blocks the calling thread until any earlier walk releases the gate. The abort
            // flag is cleared only after that, so a stop meant for the earlier walk does not
            // affect this one.
            SizingInProgress.WaitOne();
            SizingInProgress.Reset();
            mAbortSizing = false;

            ///--- bring up the window ---
            InitializeComponent();
            // A path containing "@~#" is labelled a full version, and any other path an
            // incremental one.
            tbType.Text = folderPath.Contains( "@~#" ) ? "Full" : "Incremental";
            // Drops everything up to and including the first ": ", so "Job: Weekly" shows as
            // "Weekly". Without that separator, IndexOf returns -1 and only the first character is
            // removed.
            tbFolderName.Text = folderName.Remove( 0, folderName.IndexOf( ": " ) + 2 );
            tbPath.Text = folderPath;

            System.Threading.Thread thread = new System.Threading.Thread( () =>
            {
                UInt64 size = 0;
                UInt64 fileCount = 0;
                // The count starts at 0, so only subfolders are counted and not the version folder
                // itself.
                UInt64 folderCount = 0;
                UInt64 reparse = 0;

                Boolean condition = GetFolderSize( folderPath, ref folderCount, ref fileCount, ref size, ref reparse );

                // The gate is released whether or not the walk was interrupted, before the results
                // are posted.
                SizingInProgress.Set();
                // An interrupted walk leaves the total fields as they were.
                if ( condition == false )
                {
                    Application.Current.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Send, new ThreadStart( () =>
                    {
                        tbFolders.Text = folderCount == 0 ? "0" : folderCount.ToString( "###,###" );
                        tbFiles.Text = fileCount == 0 ? "0" : fileCount.ToString( "###,###" );
                        tbSize.Text = size == 0 ? "0 bytes" : size.ToFileSize( 2 ) + "  (" + size.ToString( "###,###" ) + " bytes)";
                    } ) );
                }
            } );
            thread.Start();
        }

        /// <summary>
        /// Determine the number of items within the given folder
        /// </summary>
        /// <param name="folder">full pathname of the folder to total</param>
        /// <returns>true if the sizing was interrupted</returns>
        private static Boolean GetFolderSize( String folder, ref UInt64 folderCount, ref UInt64 fileCount, ref UInt64 size, ref UInt64 reparse )
        {
            // A missing path returns false and leaves the counters untouched.
            if ( !Directory.Exists( folder ) ) { return false; }

            Boolean interrupt = false;
            DirectoryInfo root = new DirectoryInfo( folder );

            // Errors while listing files keep the partial count and fall through to the
            // subfolders, whose loop stops at once if the abort flag is set.
            try
            {
                foreach ( FileInfo fi in root.EnumerateFiles( "*.*", System.IO.SearchOption.TopDirectoryOnly ) )
                {
                    if ( StatusVersion.mAbortSizing )
                    {
                        interrupt = true;
                        break;
                    }

                    size += ( UInt64 )fi.Length;
                    fileCount++;
                }
            }
            catch { }

            try
            {
            foreach ( DirectoryInfo di in root.EnumerateDirectories() )
            {
                try
                {
                    if ( StatusVersion.mAbortSizing )
                    {
                        interrupt = true;
                        break;
                    }

                    folderCount++;
                    // Reparse points are counted but not entered, so linked targets add nothing to
                    // the totals. Other subfolders are walked with the same ref counters, and each
                    // has its own catch, so one failure skips only that folder.
                    if ( ( File.GetAttributes( di.FullName ) & System.IO.FileAttributes.ReparsePoint ) != System.IO.FileAttributes.ReparsePoint )
                    {
                        GetFolderSize( di.FullName, ref folderCount, ref fileCount, ref size, ref reparse );
                    }
                    else
                    {
                        reparse++;
                    }
                }
                catch { }
            }
            }
            catch { }

            return interrupt;
        }

        /// <summary>
        /// Displays the confirmation for deleting the version folder
        /// </summary>
        private void btnDelete_Click( object sender, RoutedEventArgs e )
        {
            // The prompt is given the full path to show and is docked into the main window to
            // confirm the delete.
            StatusPrompt prompt = new StatusPrompt( true );
            prompt.tbPath.Text = mFolderName;

            if ( prompt != null ) { MainWindow.Instance.gridControlDock.Children.Add( prompt ); }
        }

        /// <summary>
        /// Deletes the version folder and removes it from the tree
        /// </summary>
        public void DeleteFolder()
        {
            // If the folder is already gone, nothing changes, not even the cursor.
            if ( Directory.Exists( mFolderName ) )
            {
                Mouse.OverrideCursor = Cursors.Wait;
                BackupUtil.DelTree( mFolderName );
                // The data job root that holds the selected version item.
                foreach ( DirectoryDisplayItem root in DirectorySelectorController.mRootItem )
                {
                    // Only a data-job root that directly holds the selected item is updated, and
                    // the search stops at the first such root.
                    if ( root.IsDataJob && root.ChildItems.Contains( DirectorySelectorController.mSelectedTreeItem ) )
                    {
                        RemoveVersionTreeItem( root );
                        DirectorySelectorView.FocusDirectoryTreeCallback.Invoke( true );
                        break;
                    }
                }
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Removes the deleted version from the given version list
        /// </summary>
        public void RemoveVersionTreeItem( DirectoryDisplayItem versionlist )
        {
            foreach ( DirectoryDisplayItem item in versionlist.ChildItems )
            {
                // Only the first node whose path equals mFolderName is removed. Returning right
                // after Remove keeps the foreach from moving on through a collection it has just
                // changed.
                if ( item.Path == mFolderName )
                {
                    versionlist.ChildItems.Remove( item );
                    return;
                }
            }
        }
    }
}
