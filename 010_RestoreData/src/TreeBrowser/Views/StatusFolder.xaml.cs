/*
 * Shows a status panel for a folder selected in the restore tree, on local disk or in a cloud
 * drive store, and sizes that folder on a background thread. The constructor fills the name, icon
 * and attribute fields and chooses a drive or folder layout. It then starts a thread that walks
 * the folder with GetFolderSize or GetCloudFolderSize and posts the totals back to the UI through
 * the dispatcher. A static AutoResetEvent lets only one sizing walk run at a time across all
 * panels, and the static mAbortSizing flag, checked inside both walks, ends a walk early and
 * discards its results. Deleting takes two steps: btnDelete_Click docks a StatusPrompt, and
 * DeleteFolder either removes a local tree directly or queues a cloud restore job and signals the
 * service over its pipe.
 */
#region ================== NAMESPACE USING STATEMENTS ================

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Alphaleonis.Win32.Filesystem;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using BackupUtilities;
using RestoreData.Model;
using BackupSettings.Model;
using RestoreData.TreeBrowser.Controllers;
using RestoreData.TreeBrowser.Model;
using SqlItemQueue;
using static BackupUtilities.PipeServer;

#endregion

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusFolder.xaml
    /// </summary>
    public partial class StatusFolder : UserControl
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
        /// Determines whether the cloud drive is active
        /// </summary>
        public static Boolean mIsCloudFolder = false;
        /// <summary>
        /// Determines whether the selected item is shown as a drive
        /// </summary>
        public static Boolean mIsDrive = false;

        /// <summary>
        /// Holds the path to the folder to be deleted
        /// </summary>
        private String mFolderName = String.Empty;
        /// <summary>
        /// Holds a value indicating whether a file version is selected
        /// </summary>
        private Boolean mIsVersionFolder;

        /// <summary>
        /// Folder information and status var
        /// </summary>
        /// <param name="ddi">Tree item of the folder</param>
        public StatusFolder( DirectoryDisplayItem ddi )
        {
            // The gate starts signaled, so the first panel passes at once. A later panel blocks
            // here on the calling thread until the previous sizing thread calls Set, so two walks
            // never share the static abort flag.
            SizingInProgress.WaitOne();
            SizingInProgress.Reset();
            try
            {
            // The flag is cleared only after the previous walk has released the gate, so a stop
            // meant for that walk cannot carry over into this one.
            mAbortSizing = false;
            mFolderName = ddi.Path;

            ///--- bring up the window ---
            InitializeComponent();
            mIsCloudFolder = ddi.IsCloudPath;
            // A cloud path of three characters or fewer is treated as a drive root and labelled
            // with the selected tree item's name instead of a path.
            if ( mIsCloudFolder && ddi.Path.Length <= 3 )
            {
                tbName.Text = "Drive:";
                imgIcon.Source = new BitmapImage( new Uri( "pack://application:,,,/AppImages;component/Images/RestoreJobItem.png" ) );
                tbFolderName.Text = DirectorySelectorController.mSelectedTreeItem.Name;
            }

            if ( !mIsCloudFolder )
            {
                DirectoryInfo di = new DirectoryInfo( mFolderName );
                tbAttrib.Text = di.Attributes.ToString();
                // The helper reports through the ref flag whether this is a version folder, and
                // the reparse-point fields are hidden for those.
                BackupUtil.RemoveVersionFolder( mFolderName, ref mIsVersionFolder );
                tbReparse.Visibility = mIsVersionFolder ? Visibility.Hidden : Visibility.Visible;
                tbReparseDesc.Visibility = mIsVersionFolder ? Visibility.Hidden : Visibility.Visible;
            }
            else
            {
                SQLiteCloudDrive cloud = new SQLiteCloudDrive( ( string )ddi.mObj, MainWindow.Instance.mAppLog );
                UInt32 attrib = 0;
                cloud.GetFolderAttributes( ddi.CloudId, ( UInt16 )CloudDriveDataTypes.FolderData, ref attrib );
                // Casting the raw bits to FileAttributes makes ToString list the flag names, so
                // the cloud branch shows attributes in the same form as the local branch.
                tbAttrib.Text = (( System.IO.FileAttributes )attrib).ToString();
            }

            // The field is static, so each new panel clears it before it may be set again below.
            mIsDrive = false;

            // A folder directly under a version node or a cloud-job node is shown as its source
            // drive.
            if ( DirectorySelectorController.mSelectedTreeItem.mParent != null &&
                 ( DirectorySelectorController.mSelectedTreeItem.mParent.IsVersion || DirectorySelectorController.mSelectedTreeItem.mParent.IsCloudJob ) )
            {
                gridDrive.Visibility = Visibility.Visible;
                imgIcon.Source = new BitmapImage( new Uri( "pack://application:,,,/AppImages;component/Images/RestoreJobItem.png" ) );
                tbName.Text = "  Source Drive:";
                // For a local folder the drive letter is the path's last character, so a path
                // ending in "\C" is shown as "C:". A cloud folder keeps the name set earlier.
                tbFolderName.Text = mIsCloudFolder ? tbFolderName.Text : mFolderName.Substring( mFolderName.Length - 1 ) + ":";
                mIsDrive = true;
            }
            else if ( !mIsDrive )
            {
                // The pattern matches six characters, a hyphen, four characters and "@~", which is
                // an 11-character block before the marker.
                if ( System.Text.RegularExpressions.Regex.IsMatch( mFolderName, @"......-....@~.*?" ) )
                {
                    gridFolder.Visibility = Visibility.Visible;

                    // i is the start of the 11-character block, and j is the offset of the next
                    // backslash after it plus 3. With "D:\V\abcdef-ghij@~\C\Docs", "@~" is at 16,
                    // so i = 5. The backslash is 13 into the substring, so j = 16 and i + j = 21.
                    // The source becomes "C:\Docs" from the letter at 19, and the version name is
                    // the first 18 characters, "D:\V\abcdef-ghij@~".
                    int i = mFolderName.IndexOf( "@~" ) - 11;
                    int j = mFolderName.Substring( i ).IndexOf( "\\" ) + 3;
                    tbSourceName.Text = mFolderName[ i + j - 2 ] + @":\" + mFolderName.Substring( i + j );
                    tbVersionName.Text = mFolderName.Substring( 0, i + j - 3 );
                }
                else
                {
                    gridDrive.Visibility = Visibility.Visible;
                    tbFolderName.Text = mFolderName;
                }
            }

            Thread thread = new Thread( () =>
            {
                UInt64 size = 0;
                UInt64 fileCount = 0;
                // The count starts at 1 so that the selected folder itself is counted, and each
                // subfolder adds one during the walk.
                UInt64 folderCount = 1;
                UInt64 reparsePt = 0;
                Boolean interrupt = false;

                if ( mIsCloudFolder )
                {
                    interrupt = GetCloudFolderSize( ddi, ref folderCount, ref fileCount, ref size );
                }
                else
                {
                    interrupt = GetFolderSize( mFolderName, ref folderCount, ref fileCount, ref size, ref reparsePt );
                }

                // The gate is released before the results are posted and whether or not the walk
                // was interrupted, so a waiting constructor can proceed.
                SizingInProgress.Set();
                if ( interrupt == false )
                {
                    // The text blocks belong to the UI thread, so the totals are written
                    // synchronously through the dispatcher at Send priority.
                    Application.Current.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Send, new ThreadStart( () =>
                    {
                        // The "###,###" format renders zero as an empty string, which is why "0"
                        // is written explicitly. For example, 1234567 becomes "1,234,567".
                        tbFolders.Text = folderCount == 0 ? "0" : folderCount.ToString( "###,###" );
                        tbFiles.Text = fileCount == 0 ? "0" : fileCount.ToString( "###,###" );
                        tbSize.Text = size == 0 ? "0 bytes" : size.ToFileSize( 2 ) + "  (" + size.ToString( "###,###" ) + " bytes)";
                        tbReparse.Text = reparsePt == 0 ? "0" : reparsePt.ToString( "###,###" );
                    }
                    ) );
                }
            } );
            thread.Start();
            }
            catch
            {
                // If setup throws before the thread starts, nothing else would release the gate,
                // and every later panel would block in WaitOne.
                SizingInProgress.Set();
                throw;
            }
        }

        /// <summary>
        /// Fetches the status information recursively on background thread
        /// </summary>
        private static Boolean GetCloudFolderSize( DirectoryDisplayItem folder, ref UInt64 folderCount, ref UInt64 fileCount, ref UInt64 size )
        {
            // The folder's own file count and byte total come from one store query. Each child
            // folder then adds one to folderCount and is walked recursively with the same ref
            // counters. Any exception silently ends the walk at that level and keeps the counts
            // gathered so far. The result is true when the abort flag is seen before a child
            // folder is walked.
            Boolean interrupt = false;
            try
            {
                UInt64 cntFiles = 0;
                UInt64 cntSize = 0;
                SQLiteCloudDrive cloud = new SQLiteCloudDrive( ( string )folder.mObj, MainWindow.Instance.mAppLog );
                cloud.GetFileSizeTotalForFolder( folder.CloudId, ( UInt16 )CloudDriveDataTypes.ItemData, ref cntFiles, ref cntSize );
                fileCount += cntFiles;
                size += cntSize;

                IList<DirectoryDisplayItem> folders = FileSystemDataService.GetCloudFolders( folder, ( CloudDriveDataTypes )CloudDriveDataTypes.FolderData );
                // A null list means there are no child folders and leaves the counts unchanged.
                if ( folders != null )
                {
                    foreach ( DirectoryDisplayItem di in folders )
                    {
                        if ( StatusFolder.mAbortSizing )
                        {
                            interrupt = true;
                            break;
                        }

                        folderCount++;
                        GetCloudFolderSize( di, ref folderCount, ref fileCount, ref size );
                    }
                }
            }
            catch { }
            return interrupt;
        }

        /// <summary>
        /// Fetches the status information recursively on background thread
        /// </summary>
        private static Boolean GetFolderSize( String folder, ref UInt64 folderCount, ref UInt64 fileCount, ref UInt64 size, ref UInt64 reparse )
        {
            // Adds the folder's top-level files, then counts each subfolder and recurses into it,
            // so totals build up in the ref arguments across the whole tree. A missing folder
            // returns false and leaves the counters untouched.
            Boolean interrupt = false;
            try
            {
                if ( !Directory.Exists( folder ) ) { return false; }

                DirectoryInfo root = new DirectoryInfo( folder );
                // A failure while listing files keeps what was counted so far and still moves on
                // to the subfolders.
                try
                {
                    foreach ( FileInfo fi in root.EnumerateFiles( "*.*", System.IO.SearchOption.TopDirectoryOnly ) )
                    {
                        // Breaking here still reaches the subfolder loop, which sees the same flag
                        // on its first pass and stops too.
                        if ( StatusFolder.mAbortSizing )
                        {
                            interrupt = true;
                            break;
                        }

                        size += ( UInt64 )fi.Length;
                        fileCount++;
                    }
                }
                catch { }

                foreach ( DirectoryInfo di in root.EnumerateDirectories() )
                {
                    // Each subfolder has its own catch, so one unreadable folder is skipped
                    // without ending the walk of its siblings.
                    try
                    {
                        if ( StatusFolder.mAbortSizing )
                        {
                            interrupt = true;
                            break;
                        }

                        folderCount++;
                        // Reparse points such as junctions and symbolic links are counted as
                        // folders and in reparse but are not entered, so their targets add nothing
                        // to the file or size totals.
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
        /// Displays the confirmation for deleting the folder and its contents
        /// </summary>
        private void btnDelete_Click( object sender, RoutedEventArgs e )
        {
            // The prompt is docked into the main window and handles the confirmation. When the
            // shown name is a short drive label of two characters or fewer, the prompt's path
            // field is overwritten with the full path.
            StatusPrompt prompt = new StatusPrompt( true, mFolderName );
            if ( tbFolderName.Text.Length <= 2 )
            {
                prompt.tbPath.Text = mFolderName;
            }

            if ( prompt != null ) { MainWindow.Instance.gridControlDock.Children.Add( prompt ); }
        }

        /// <summary>
        /// Deletes the selected folder and its contents
        /// </summary>
        public void DeleteFolder( Boolean isCompleted )
        {
            // When called with true after the delete has finished, this only refocuses the tree
            // and clears the wait cursor that the cloud branch left on.
            if ( isCompleted )
            {
                DirectorySelectorView.FocusDirectoryTreeCallback.Invoke( true );
                Mouse.OverrideCursor = null;
                return;
            }

            if ( mIsCloudFolder )
            {
                Mouse.OverrideCursor = Cursors.Wait;

                List<BackupJobItem> mylist = new List<BackupJobItem>();
                // The selected item's path with a trailing backslash becomes the single job item,
                // and the other arguments are fixed values.
                String relativePath = DirectorySelectorController.mSelectedTreeItem.Path + "\\";
                mylist.Add( BackupJobItem.CreateJobItem( relativePath, "N/A", 0, 0 ) );

                BackupJobs backupJobs = new BackupJobs();
                backupJobs.CreateRestoreJob( mylist, "0", true );

                /// Process the backup job immediatly
                MessageStruct msg = new MessageStruct();
                // The control message tells the service over its pipe to run the queued job now.
                // The cursor stays on wait until the call with isCompleted set.
                msg.id = MessageFlag.RestoreData_Cntrl;
                MainWindow.Instance.mServicePipe.SendMessage( msg );
                MainWindow.Instance.mAppLog.LogText( "DeleteFolder: SendMessage=RestoreData" );
            }
            else
            {
                // A local folder is removed directly and the tree is refocused at once, so no
                // completion call is needed.
                if ( Directory.Exists( mFolderName ) )
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    BackupUtil.DelTree( mFolderName );
                    DirectorySelectorView.FocusDirectoryTreeCallback.Invoke( true );
                    Mouse.OverrideCursor = null;
                }
            }
        }
    }
}
