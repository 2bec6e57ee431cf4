using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alphaleonis.Win32.Filesystem;
using BackupSettings.Dialogs;
using BackupUtilities;
using Shared;
using System.Windows.Input;
using BackupSettings.Resources;
using System.Windows.Threading;
using System.Threading;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Reflection;

namespace BackupSettings
{
#pragma warning disable CS1591

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Main form
        /// <summary>
        /// User has picked a target device (either a server system or a blank boot device for the server's files), so
        /// launch the freespace distribution screen so the user can distribute space to the various data/system/recovery partitions.
        /// This function was broken out of the btnNext_Click function because it can be called from any event handler and
        /// we don't want to share or mix any UI events.
        /// </summary>

        public void LaunchFormatterScreen()
        {
            try
            {
                btnBack.IsEnabled = true;

                // The first pass stores the source device and then switches the same list to show
                // target devices.
                if (mBootTargetPage.mIsCurrentDriveSource)
                {

                    devices.mSourceDevicePtr = mBootTargetPage.listView1.SelectedItem as Model.Devices;
                    // The signature is kept next to the device object so later code can match the
                    // device by signature.
                    devices.mSourceDeviceSig = devices.mSourceDevicePtr.DeviceSignature;

                    //
                    // This call only updates the selected state in the list view. It doesn't change it to be the source device or to flush the data
                    // 
                    devices.FlushSelectionDevice(devices.mSourceDevicePtr.DeviceSignature);

                    mBootTargetPage.ConfigureDeviceScreen(DeviceListDisplay.ShowTargetDevice);

                    // Reset to -1 once the list changes from source devices to target devices.
                    mBootTargetPage.mPreviousIndex = -1;
                }
                else if (mFormatterPage != null &&
                        SiteLicenseConfig.Instance.SiteLicenseEnabled)
                {
                    // Under a site license: an allowed extra drive shows the formatter, else
                    // allowed BitLocker shows the encryption page, else the flow goes straight to
                    // confirmation.
                    if (!SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall)
                    {
                        if (!SiteLicenseConfig.Instance.AllowBitLockerDuringInstall)
                        {
                            DisplayUiPage(UiPage.ConfirmPage);
                        }
                        else
                        {
                            DisplayUiPage(UiPage.EncryptionPage);
                        }
                    }
                    else
                    {
                        DisplayUiPage(UiPage.FormatterPage);
                    }
                }
                else
                {

                    DisplayUiPage(UiPage.FormatterPage);

                }
            }
            catch (Exception er)
            {
                // Errors are only logged, and the current page stays on screen.
                mAppLog.LogError("LaunchFormatterScreen: Exception error=" + er.Message);
            }
        }

        /// <summary>
        /// User has checked all capacity setting selections and is ready to launch the backup for the first time process.
        /// </summary>
        /// <param name="isVhd"></param>
        public void LaunchServerPartitionProcess(bool isVhd)
        {
            // The pages are set up and the message is sent when either a confirm page exists or a
            // job GUID is set.
            if (mConfirmPage != null || mJobs.mCurrentJobGuid != Guid.Empty)
            {                
                
                MainWindowBindingSettings.Instance.IsFormattingStarted = true;
                
                mFormatterPage.TurnSourceDeviceTooltipsOff();
                
                mFormatterPage.RemoveSplitterBars();
                // The target layout is verified only when the user changed the partition
                // distribution.
                if (mFormatterPage.mUserChangesMade)
                {
                    mFormatterPage.VerifyTargetPartitionConfiguration();
                }

                GetHelpMessage(HelpStatePages.FormatInProcessPage);

                TabItem5Formatter.IsSelected = true;
                if (mBackupConfig.IsCbsUi)
                {
                    mFormatterPage.mFlashingTextBinding.FlashingText = AppStrings.Page4_tbTitle3;
                }
                else
                {
                    mFormatterPage.FormatterSubCaption.Text = AppStrings.Page4_tbTitle3;
                }
                mFormatterPage.stackDefaultParts.Visibility = System.Windows.Visibility.Hidden;
                
                btnNext.Visibility = Visibility.Hidden; // Hide the Next/Back buttons while formatting
                btnBack.Visibility = Visibility.Hidden;

                // The wait cursor is not reset in this method.
                Mouse.OverrideCursor = Cursors.Wait;
                if(mBackupConfig.ConfigCloningSoftware)
                {
                    this.Title = AppStrings.App_Transfer + ": " + AppStrings.App_Configure;
                }
                else if (mBackupConfig.IsBackupDriveBooted)
                {
                    this.Title = AppStrings.App_Restore + ": " + AppStrings.App_Configure;
                }
                else
                {
                    this.Title = AppStrings.App_Backup + ": " + AppStrings.App_Configure;
                }

                PipeServer.MessageStruct tmpStruct = new PipeServer.MessageStruct();
                tmpStruct.id = PipeServer.MessageFlag.PartitionAndFormatDevice;
                
                /// This command will create our four partitions on the backup drive
                tmpStruct.message = "/GUID " + mJobs.mCurrentJobGuid.ToString() + " ";
                
                if (mBackupConfig.ConfigUsbBoot && !mBackupConfig.ConfigCloningSoftware)
                {
                    tmpStruct.message += "/USBboot ";
                }
                if (mJobs.mCurrentJob.IsRealTimeBackup)
                {
                    tmpStruct.message += "/CDP ";
                }
                if (isVhd)
                {
                    // /VHDRESTORE is added only when the VHD restore page was created.
                    tmpStruct.message += "/VHD \"" + CtrlVhdManager.mVhdPath + "\" ";
                    if (mVhdRestorePage != null)
                    {
                        tmpStruct.message += "/VHDRESTORE ";
                    }
                }

                // /ECHS is sent only for a restore run that translates the backup.
                if (ArgsIsRestoreProcess && mBackupConfig.SourceDriveTranslation == BackupConfig.TranslationFeature.eTranslationOfBackup)
                {                    
                    tmpStruct.message += "/ECHS ";
                }
                // Encryption switches are never added for a VHD target.
                if (!isVhd && mEncryptionPage != null)
                {
                    if (mEncryptionPage.toggleBitLocker.IsChecked.GetValueOrDefault())
                    {
                        // A site license either generates a password or supplies an encrypted one.
                        // Otherwise the encryption page fields are used.
                        if (SiteLicenseConfig.Instance.BitLockerAutoGenerate ||
                            SiteLicenseConfig.Instance.EncryptedPassword.Length > 0)
                        {
                            string tmpPasswordToDecrypt = string.Empty;

                            if (SiteLicenseConfig.Instance.BitLockerAutoGenerate)
                            {
                                byte[] randomBytes = new byte[8];
                                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                                {
                                    rng.GetBytes(randomBytes);
                                }
                                // The 8 random bytes become 12 Base64 characters ending in one
                                // '=', so the password is 11 characters. Swapping '+' and '/' for
                                // '_' and '-' keeps it to letters, digits, '_' and '-'.
                                tmpPasswordToDecrypt = Convert.ToBase64String(randomBytes).
                                           Replace('+', '_').Replace('/', '-').TrimEnd('=');
                            }
                            else
                            {
                                int nonSecretPayloadLength = 0;
                                string companyName = ((AssemblyCompanyAttribute)Attribute.
                                                GetCustomAttribute(Assembly.GetExecutingAssembly(),
                                                typeof(AssemblyCompanyAttribute), false)).Company;

                                // The assembly's AssemblyCompany value is the decryption password,
                                // so changing that attribute changes what this stored password
                                // decrypts to.
                                tmpPasswordToDecrypt = AESThenHMAC.SimpleDecryptWithPassword(SiteLicenseConfig.Instance.EncryptedPassword,
                                                                                         companyName,
                                                                                         nonSecretPayloadLength);
                            }

                            // An empty result sends no encryption switches at all. ENCPATH,
                            // ENCAUTO and ENCLEVL are only sent in this branch along with ENCPASS.
                            if (tmpPasswordToDecrypt != string.Empty)
                            {
                                tmpStruct.message += "/ENCPASS \"" + tmpPasswordToDecrypt + "\" ";

                                /// Save the recovery key path setting.
                                if (SiteLicenseConfig.Instance.EncryptionKeyPath.Length > 0)
                                {
                                    tmpStruct.message += "/ENCPATH \"" + SiteLicenseConfig.Instance.EncryptionKeyPath + "\" ";
                                }

                                // Unlock on connect is sent as 1 or 0.
                                tmpStruct.message += "/ENCAUTO " + ((SiteLicenseConfig.Instance.BitLockerUnlockOnConnect) ? 1 : 0).ToString() + " ";

                                // An AES256 site license setting sends 4, otherwise 3, the same
                                // mapping as the toggle on the encryption page.
                                tmpStruct.message += "/ENCLEVL " + ((SiteLicenseConfig.Instance.BitLockerAes256) ? 4 : 3).ToString() + " ";
                            }
                        }
                        else
                        {
                            // With no site license values, the password, key path and toggles
                            // typed by the user are used. ENCPATH is sent even without a password.
                            // ENCAUTO is sent only with a password. ENCLEVL is sent with a
                            // password or when cloning.
                            if (mEncryptionPage.pbPassword.Password != string.Empty)
                            {
                                tmpStruct.message += "/ENCPASS \"" + mEncryptionPage.pbPassword.Password + "\" ";
                            }

                            /// Save the recovery key path setting.
                            if (mEncryptionPage.editBrowsePath.Text.Length > 0)
                            {
                                tmpStruct.message += "/ENCPATH \"" + mEncryptionPage.editBrowsePath.Text + "\" ";
                            }
                            /// If we have a password, save the auto unlock setting.
                            if (mEncryptionPage.pbPassword.Password != string.Empty)
                            {
                                tmpStruct.message += "/ENCAUTO " + ((mEncryptionPage.toggleAutoUnlock.IsChecked.Value) ? 1 : 0).ToString() + " ";
                            }
                            /// If we have one of these two conditions, save the key encryption level.
                            if (mEncryptionPage.pbPassword.Password != string.Empty || mBackupConfig.ConfigCloningSoftware)
                            {
                                /// Save the AES value (yes = 4, no = 3)
                                tmpStruct.message += "/ENCLEVL " + ((mEncryptionPage.toggleLevel.IsChecked.Value) ? 4 : 3).ToString() + " ";
                            }
                        }
                    }
                }

                // /EXTRA needs both an existing data vault and the create-data-drive toggle turned
                // on.
                if (mSysDataBackupPage != null && mSysDataBackupPage.mDataVaultExists)
                {
                    if (mSysDataBackupPage.toggleCreateDataDrive.IsChecked.GetValueOrDefault())
                    {
                        // Separate Drive - true or false
                        tmpStruct.message += " /EXTRA";
                        mAppLog.LogText("LaunchServerPartitionProcess: Adding extra drive support");
                    }
                }
                if (!mBackupConfig.ConfigCloningSoftware && mEncryptionPage != null)
                {
                    // The boxes are cleared only after the message has taken their values. When
                    // cloning, they keep their contents.
                    mEncryptionPage.pbPassword.Password = "";
                    mEncryptionPage.pbVerify.Password   = "";
                }
                // The log gets the masked copy. The pipe still receives the real password in
                // tmpStruct.message.
                mAppLog.LogText("LaunchServerPartitionProcess: Parameters = " + MaskEncryptionPassword(tmpStruct.message));
                mServicePipe.SendMessage(tmpStruct);
                mAppLog.LogText("LaunchServerPartitionProcess: SendMessage=PartitionAndFormatDevice");

                // The autoplay popup closer starts after the format request has gone to the
                // service.
                CloseAutoPlay.StartClosePopupThread();
            }
        }

        /// <summary>
        /// Hides the encryption password in the partition parameters before they are written to the log.
        /// </summary>
        private static string MaskEncryptionPassword(string parameters)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(parameters))
            {
                return parameters;
            }
            // Example: /ENCPASS "abc" /ENCAUTO 1 is logged as /ENCPASS "****" /ENCAUTO 1. Only the
            // ENCPASS value is masked; the ENCPATH value is logged as it is.
            return Regex.Replace(parameters, "/ENCPASS \"[^\"]*\"", "/ENCPASS \"****\"");
        }

        /// <summary>
        /// When editing a job whose ransomware protection has been turned off, reset the system and Vhd recovery point offsets.
        /// </summary>
        private void CheckIfShadowDriveWasDisabled()
        {
            // Offsets are cleared only while editing a job and only when the ransomware checkbox
            // is explicitly unchecked. A missing page or an indeterminate checkbox leaves them
            // unchanged.
            if (CtrlBackupJobList.mEdit && mJobs.mCurrentJob != null)
            {
                if (mLaunchOptionsPage?.chkRansome.IsChecked == false)
                {
                    mSysRpOffForEdit = string.Empty;
                    mVhdRpOffForEdit = string.Empty;
                }
            }
        }
        #endregion

        #region btnTabItem1 event handlers
        /// <summary>
        /// Event handler for the Close button on the first page.
        /// </summary>
        public void btnTabItem1Exit_Click(object sender, RoutedEventArgs e)
        {
            mShutdownStatus = false;

            if (mBackupConfig.ConfigWinPE)
            {
                // mShutdownStatus is true only when running under WinPE.
                mShutdownStatus = true;
            }
            Close();
        }
        /// <summary>
        /// This is the button under CD/DVD.  Prompt to restart and at the same time, user could have a flash drive path configured
        /// so automatically launch that install at the same time.
        /// </summary>
        public void btnTabItem1CD_Click(object sender, RoutedEventArgs e)
        {
            PopupDialog tmpDialog = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Page1_msgRebootWarning, true);
            if (tmpDialog.ShowDialog() == true)
            {
                PipeServer.MessageStruct tmpStruct = new PipeServer.MessageStruct();
                tmpStruct.id = PipeServer.MessageFlag.ShutDownSystem;
                // Asks the service to restart after a 5 second delay.
                tmpStruct.message = "/r /t 5";

                mAppLog.LogText("btnTabItem1CD_Click: SendMessage=ShutDownSystem");
                mServicePipe.SendMessage(tmpStruct);
            }

            else
            {
                // When the app was started only to create a flash drive, cancelling closes it.
                if (ArgsIsCreateFlashDriveNow)
                {
                    mAppLog.LogText("btnTabItem1CD_Click: User chose to cancel WinPE access.");
                    Close();
                    return;
                }

                if (mBackupConfig.ConfigCloningSoftware)
                {
                    btnNext.IsEnabled = true;

                    mBootTargetPage.listView1.Visibility = Visibility.Visible;
                    mBootTargetPage.lblPage2DeviceList.Visibility = Visibility.Visible;
                    mBootTargetPage.gridFlashProgress.Visibility = Visibility.Hidden;
                    DisplayUiPage(UiPage.InstallPage);
                }
            }
        }

        /// <summary>
        /// This is the button under USB.  Install the selected Flash product to a thumb/flash drive.
        /// </summary>
        public void btnTabItem1Usb_Click(object sender, RoutedEventArgs e)
        {
            PopupDialog tmpDialog = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Page1_msgRebootWarning, true);
            if (tmpDialog.ShowDialog() == true)
            {
                // When the WinPE ISO folder exists, the flash drive is built inside this wizard.
                // Otherwise the external installer is run.
                if (Logging.GetWinPeIsoPath() != string.Empty && Directory.Exists(Logging.GetWinPeIsoPath()))
                {
                    DisplayUiPage(UiPage.PeInstall);
                    mBootTargetPage.stackFlashDriveFormatType.Visibility = System.Windows.Visibility.Visible;
                    MainWindowBindingSettings.Instance.IsDoneButton = 0;

                    mBootTargetPage.ConfigureDeviceScreen(DeviceListDisplay.ShowFlashDevice);
                    GetHelpMessage(HelpStatePages.FlashDrivePage);
                    TabItem3Destination.IsSelected = true;
                }
                else
                {
                    Hide();	// Hide while the flash drive installer runs.

                    // Start flash drive program
                    Process fileExplorer = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "FlashDriveInstaller.exe"
                        }
                    };
                    fileExplorer.Start();
                    // Blocks the UI thread until the installer exits, while the window is hidden.
                    fileExplorer.WaitForExit();
                    // Exit code 99 brings the wizard back. Any other code kills this process,
                    // which skips the normal window close handling.
                    if (fileExplorer.ExitCode == 99)
                    {
                        this.Show();
                    }
                    else
                    {
                        Process.GetCurrentProcess().Kill();
                    }
                }
            }
        }
        #endregion

        #region Tooltip button (help, about, upgrade, activate)
        /// <summary>
        /// Help button in the gridHelper control in the upper right of main window.
        /// Help file name is determine by locking up the tooltip resource string name from a xml file
        /// based on which tabpage we're on (each tab page has it's own string resource name).
        /// </summary>
        /// <param name="sender"/><param name="e"/>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                string helpFile = GetHelpPath();

                if (helpFile != string.Empty)
                {
                    // Only URLs starting with "http" and existing files are opened, through the
                    // shell.
                    if (helpFile.StartsWith("http") || System.IO.File.Exists(helpFile))
                    {
                        Process.Start(helpFile);
                    }
                }
            }
            catch (Exception er)
            {
                mAppLog.LogError("btnHelp_Click: Exception error=" + er.Message);
            }
        }

        /// <summary>
        /// About popup button inside the gridTooltip control in the upper right of the app
        /// </summary>
        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("AboutBox");
            }
            catch (System.Exception er)
            {
                mAppLog.LogError("btnAbout_Click: Exception error=" + er.Message);
            }
        }

        /// <summary>
        /// Upgrade button inside the gridTooltip control in the upper right of the app
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// For demo versions, we present an Activate button for demo clients to enter activation code.  
        /// </summary>
        ///<param name="sender"/><param name="e"/> 
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            // A licensed copy opens the web link instead of activation.
            if (!SoftwareTrial.IsTrial)
            {
                Process.Start(SkinSettingsAccess.resourceMap["StringAboutBoxWebLink"]);
                return;
            }

            // Setting the height to 0 hides the popup while the activation process runs.
            // EnableTooltipPopup restores the saved height.
            popupHeight = ActivatePopup.Height;
            ActivatePopup.Height = 0;

            // ApplicationIdle lets the collapsed popup render before WaitForExit blocks the
            // dispatcher.
            Application.Current.Dispatcher.BeginInvoke(
                     DispatcherPriority.ApplicationIdle,
                     new ThreadStart(() =>
            {
                Process fileExplorer = new Process
                {
                    StartInfo =
                     {
                            FileName = "LicenseAgreement",
                            WindowStyle = ProcessWindowStyle.Normal,
                            Arguments = "/ACTIVATETRIAL"
                        }
                };
                fileExplorer.Start();
                fileExplorer.WaitForExit();
                // Dont see a way to know once value has updated than to have timer running
                _dispatcherTimer = new DispatcherTimer();
                // A new one-second timer is created on each activation attempt, and it restores
                // the popup height on its first tick.
                _dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                _dispatcherTimer.Tick += EnableTooltipPopup;
                _dispatcherTimer.Start();

                try
                {
                    // The trial code is re-read after LicenseAgreement exits, so IsTrial reflects
                    // the result of activation.
                    SoftwareTrial.TrialCode = SoftwareTrial.AccessTrialCode;
                    if (!SoftwareTrial.IsTrial)
                    {
                        // Errors while updating pages are logged, and the activation message is
                        // still shown.
                        try
                        {
                            this.Title = GetTitle();
                            gridActivate.Visibility = Visibility.Hidden;

                            /// Make the new jobs radio button and all edit/clone/delete buttons active.
                            if (mSystemOrVhdPage != null)
                            {
                                mSystemOrVhdPage.tbTrialOptions.Visibility = Visibility.Hidden;
                                mSystemOrVhdPage.gridVhd.IsEnabled = true;
                            }
                            if (mLaunchOptionsPage != null)
                            {
                                mLaunchOptionsPage.IsTrialSoftware = false;
                                mLaunchOptionsPage.stackSchedule.IsEnabled = true;
                                mLaunchOptionsPage.stackRansom.IsEnabled = true;
                                mLaunchOptionsPage.imgSchedule.IsEnabled = true;
                                mLaunchOptionsPage.stackRansomImg.IsEnabled = true;
                                mLaunchOptionsPage.tbTrialOptions.Visibility = Visibility.Hidden;
                            }
                            if (mEncryptionPage != null)
                            {
                                mEncryptionPage.tbTrialOptions.Visibility = Visibility.Hidden;
                                mEncryptionPage.toggleBitLocker.IsEnabled = true;
                            }
                        }
                        catch(Exception er)
                        {
                            mAppLog.LogError("btnActivate_Click: Inner exception error=" + er.Message);
                        }
                        PopupDialog tmpDialog = new PopupDialog(SkinSettingsAccess.ProductName, "Your software is now activated!", false);
                        tmpDialog.ShowDialog();
                    }
                }
                catch (Exception er)
                {
                    mAppLog.LogError("btnActivate_Click: Exception error=" + er.Message);
                }
            }));

            e.Handled = true;
        }



        /// <summary>
        /// We disable the Popup when it is loaded so that it won't appear when someone clicks on the Activate button
        /// to loop through the logic that opens the next process.
        /// </summary>
        private void EnableTooltipPopup(Object sender, Object e)
        {
            // Stopping on the first tick makes the timer run only once.
            _dispatcherTimer.Stop();
            ActivatePopup.Height = popupHeight;
        }

        private void AboutPopup_Opened(object sender, EventArgs e)
        {
            try
            {
                TextBlock data = this.FindVisualChild<TextBlock>(AboutPopup.Child, "App_AboutContent");
                var copyrightText = SkinSettingsAccess.resourceMap["StringAboutBoxCopyright"];
                // Each "@" in Trial_Tooltip_Header becomes the days left. For example, "@ days"
                // with 5 days remaining becomes "5 days".
                data.Text = SoftwareTrial.IsTrial ?
                            SkinSettingsAccess.ProductName + "\r\n" + AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString() + "\r\n" + 
                                AppStrings.Trial_Tooltip_Header.Replace("@",SoftwareTrial.TrialDaysRemaining.ToString()) + "\r\n\r\n" + 
                                copyrightText : 
                            SkinSettingsAccess.ProductName + "\r\n" + AppStrings.App_Version + ": " + Assembly.GetEntryAssembly().GetName().Version.ToString() + "\r\n\r\n" + 
                            copyrightText;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Depth-first search that returns the first matching element, or null when none matches.
        /// </summary>
        private T FindVisualChild<T>(Visual visual, string name) where T : Visual
        {

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                Visual child = VisualTreeHelper.GetChild(visual, i) as Visual;

                if (child != null)
                {
                    T correctlyTyped = child as T;
                    // Only a TextBlock whose Name equals name matches, whatever T is.
                    if (correctlyTyped != null && child is TextBlock && (child as TextBlock).Name == name)
                    {
                        return correctlyTyped;
                    }

                    T descendent = FindVisualChild<T>(child, name);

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
}
