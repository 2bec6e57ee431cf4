/*
 * Asks the user to confirm permanently deleting the item shown in the tree, which can be a VHD, a
 * version folder or file, a plain folder or a file. The prompt, header and icon are chosen from
 * the item type and from static flags on StatusFolder and StatusFile. The delete itself is handed
 * to whichever control DirectorySelectorController.mCurrentControl holds. No removes the prompt
 * from its parent Panel.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RestoreData.TreeBrowser.Controllers;
using System;

namespace RestoreData.TreeBrowser.Views
{
    /// <summary>
    /// Interaction logic for StatusPrompt.xaml
    /// </summary>
    public partial class StatusPrompt : UserControl
    {
        // Properties
        private bool? mIsFolder = false;
        /// <summary>
        /// The initializer runs when the prompt is constructed, so the VHD check uses the current
        /// control at that moment, not at click time.
        /// </summary>
        private bool mIsVhd = DirectorySelectorController.mCurrentControl is StatusVhd;
        private string mPath = string.Empty;
        private bool mIsVersionFolder = false;
        
        public StatusPrompt(bool? isFolder, string path)
        {
            mIsFolder = isFolder;
            // Strips any version folder from the path and reports through the ref flag whether
            // there was one. That flag selects the version-specific prompt.
            mPath = BackupUtilities.BackupUtil.RemoveVersionFolder(path, ref mIsVersionFolder);
            Initialize();
        }

        /// <summary>
        /// Without a path, the path text stays empty and the version-folder prompt is never used.
        /// </summary>
        public StatusPrompt(bool? isFolder)
        {
            mIsFolder = isFolder;
            Initialize();
        }

        public void Initialize()
        {
            InitializeComponent();

            gridName.Visibility = Visibility.Hidden;
            tbPath.Text = mPath;
            // Order matters: the VHD check comes first, then version folders, then plain folder or
            // file.
            if (mIsVhd == true)
            {
                tbPrompt.Text = "Are you sure you want to permanantly delete this VHD?";
            }
            else if ( mIsVersionFolder == true )
            {
                gridName.Visibility = Visibility.Visible;
                tbHdr.Text = (mIsFolder == true) ? "Folder:" : "File:";
                tbPrompt.Text = (mIsFolder == true) ? "Are you sure you want to permanantly delete this version folder from your backup?" : "Are you sure you want to permanantly delete this version file from your backup?";
            }
            else
            {
                if (mIsFolder == true)
                {
                    tbPrompt.Text = "Are you sure you want to permanantly delete this folder?";
                    gridName.Visibility = Visibility.Visible;
                    tbHdr.Text = "Folder:";
                }
                else
                {
                    tbPrompt.Text = "Are you sure you want to permanantly delete this file?";
                    gridName.Visibility = Visibility.Visible;
                    tbHdr.Text = "File:";
                }
            }

            // Set the icon
            if (mIsVhd == true)
            {
                imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreVHD.png"));
            }
            // Check for version folder
            else if (mIsFolder == null)
            {
                imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreVersion.png"));
            }
            else if (mIsFolder == true)
            {
                if (StatusFolder.mIsDrive == true)
                {
                    imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreJobItem.png"));
                }
                else
                {
                    imgIcon.Source = (StatusFolder.mIsCloudFolder == true) ? new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreCloud.png")) : new BitmapImage(new Uri("pack://application:,,,/AppImages;component/Images/RestoreFolder.png"));
                }
            }
            else
            {
                imgIcon.Source = StatusFile.mFileIcon;
            }

            // Drives get the larger top margin even when the item is not a folder, because this
            // check runs before the file check.
            if ( StatusFolder.mIsDrive == true )
            {
                imgIcon.Margin = new Thickness(0.0, 17.5, 0.0, 0.0);
            }
            else if ( mIsFolder == false )
            {
                imgIcon.Margin = new Thickness(0.0, 5.5, 0.0, 0.0);
            }
        }

        /// <summary>
        /// The prompt's parent must be a Panel; closing simply detaches the prompt from it.
        /// </summary>
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            ((Panel)this.Parent).Children.Remove(this);
        }

        /// <summary>
        /// Dispatches on the current control's type at click time, and only the VHD branch removes
        /// the prompt here. Any control that is not a VHD, version or folder view is cast to
        /// StatusFile, and that cast throws for any other type.
        /// </summary>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            if (DirectorySelectorController.mCurrentControl is StatusVhd)
            {
                ((StatusVhd)DirectorySelectorController.mCurrentControl).DeleteVhd();

                ((Panel)this.Parent).Children.Remove(this);
            }
            else if (DirectorySelectorController.mCurrentControl is StatusVersion)
            {
                ((StatusVersion)DirectorySelectorController.mCurrentControl).DeleteFolder();
            }
            else if (DirectorySelectorController.mCurrentControl is StatusFolder)
            {
                ((StatusFolder)DirectorySelectorController.mCurrentControl).DeleteFolder( false );
            }
            else
            {
                ((StatusFile)DirectorySelectorController.mCurrentControl).DeleteFile( false );
            }
        }
    }
}
