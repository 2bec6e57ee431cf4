/*
 * Switches the wizard to one tab page at a time and sets the shared navigation state around it.
 * Each Display method builds its page's user control on the first visit and adds it to row 1 of
 * its host grid, or re-initializes the stored control on later visits. It then sets help text, the
 * Back and Next buttons, and sometimes the Done-button mode, based on launch flags, site-license
 * settings and backup configuration. The methods share mDevice and mVhdActive. Some steps are
 * queued on the dispatcher so they run after the tab switch. Every method catches and logs its own
 * exceptions, so a failure can leave the buttons and tab half updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Timers;
using System.Windows.Interop;
using System.Windows.Automation;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.Shared;
using Shared;

namespace BackupSettings
{
    //
    // Main window of the BackupSettings app
    //
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the secure-software install tab. The first visit creates the page, and later
        /// visits reuse it, so anything the user set on it carries over between visits.
        /// </summary>
        private void DisplayInstallPageForSecureSoftware()
        {
            try
            {
                GetHelpMessage(HelpStatePages.StartPageClone);

                // Cleared on every entry, so a formatting state left by a later page does not show
                // when the user returns here.
                MainWindowBindingSettings.Instance.IsFormattingStarted = false;

                // 1st tab is for secure software installation
                TabItem1InstallSecure.IsSelected = true;

                if (mInstallSecurePage == null)
                {
                    // Create CtrlInstallSecure control and embed it in this dialog
                    mInstallSecurePage = new CtrlSecure();

                    // Add the user control to the grid
                    InstallSecureGrid.Children.Add(mInstallSecurePage);

                    mAppLog.LogText("DisplayInstallPageForSecureSoftware: mInstallPage initialized");
                }

                // Any "@" in the title resource is replaced with the product name from the skin
                // settings. The caption is rebuilt on every visit.
                mInstallSecurePage.InstallCaption.Text = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);

                // In the non-AOS interface both navigation buttons are hidden. In the AOS
                // interface both are shown, with Back disabled on this first tab.
                if (!SkinSettingsAccess.IsAosUi)
                {
                    btnNext.Visibility = Visibility.Hidden;
                    btnBack.Visibility = Visibility.Hidden;
                    // Back is enabled here but stays hidden, so it has no visible effect until
                    // another page shows it.
                    btnBack.IsEnabled = true;
                }
                else //AOS
                {
                    btnNext.Visibility = Visibility.Visible;
                    btnBack.Visibility = Visibility.Visible;
                    btnBack.IsEnabled = false; 
                }
                // Next is enabled in both interface modes.
                btnNext.IsEnabled = true;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayInstallPageForSecureSoftware: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the backup-software install tab. The control is built once and kept in
        /// mInstallBackupPage for later visits.
        /// </summary>
        private void DisplayInstallPageForBackupSoftware()
        {
            try
            {
                GetHelpMessage(HelpStatePages.StartPageBackup);

                MainWindowBindingSettings.Instance.IsFormattingStarted = false;

                // 1st tab is for backup software installation
                TabItemInstallBackup.IsSelected = true;

                if (mInstallBackupPage == null)
                {
                    // Create CtrlInstall control and embed it in this dialog
                    mInstallBackupPage = new CtrlInstallBackup();

                    // Add the user control to the grid
                    Grid.SetRow(mInstallBackupPage, 1);
                    // The control is placed in row 1 of the host grid before it is added. The
                    // other pages follow the same layout.
                    InstallBackupGrid.Children.Add(mInstallBackupPage);

                    mAppLog.LogText("DisplayInstallPage: mInstallBackupPage initialized");
                }
                btnNext.IsEnabled = true;
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                // The ternary just mirrors the flag: Back is usable only when the app was started
                // to load the job editor.
                btnBack.IsEnabled = (ArgsIsLoadJobEditor) ? true: false;

                // Resets the Done-button mode to 0. Other pages in this file set it to 1 or 3.
                MainWindowBindingSettings.Instance.IsDoneButton = 0;
                mInstallBackupPage.InstallCaption.Text = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayInstallPageForBackupSoftware: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the system-drive-or-VHD choice and resets the selection to the system path before
        /// the page loads.
        /// </summary>
        private void DisplaySystemOrVhdPage()
        {
            try
            {
                GetHelpMessage(HelpStatePages.SystemOrVhdPage);

                // Always takes the device at index 0 as the current target. If there is no entry
                // at index 0, the lookup throws, the catch logs it, and the tab is never selected.
                mDevice = devices._devices[0];
                // Marks the system path as chosen. The VHD pages set this back to true, and
                // DisplayConfirmPage reads it to decide whether Next starts enabled.
                mVhdActive = false;

                btnBack.IsEnabled = true;
                btnNext.IsEnabled = true;

                // 2nd tab is for selecting the system drive or a VHD/X
                TabItemSystemOrVhd.IsSelected = true;

                if (mSystemOrVhdPage == null)
                {
                    // Create CtrlInstall control and embed it in this dialog
                    mSystemOrVhdPage = new CtrlSystemOrVhd();

                    // Add the user control to the grid
                    Grid.SetRow(mSystemOrVhdPage, 1);
                    SystemOrVhdGrid.Children.Add(mSystemOrVhdPage);

                    mAppLog.LogText("DisplaySystemOrVhdPage: mSystemOrVhdPage initialized");
                }

                // Runs on every visit, including right after the control is first created, so the
                // page always reloads its state.
                mSystemOrVhdPage.Initialize();
                mSystemOrVhdPage.mFlashingTextBinding.FlashingText = AppStrings.Vhd_PageTitle;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplaySystemOrVhdPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Show Boot Target Page
        /// </summary>
        private void DisplayBootTargetPage()
        {
            // Hide Format progress distracting UI
            try
            {
                // mBootTargetPage is used here but not created, so it must already exist when this
                // method runs. Otherwise the resulting exception is only logged.
                mBootTargetPage.mDriverInstall = false;
                MainWindowBindingSettings.Instance.IsFormattingStarted = false;
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                // Back is disabled when the run is a restore or was started for a specific job
                // GUID.
                btnBack.IsEnabled = (!ArgsIsRestoreProcess && !ArgsIsJobGuid);
                 // Done mode 3 is used while a job from the job list is being edited, and mode 0
                 // otherwise.
                 MainWindowBindingSettings.Instance.IsDoneButton = (CtrlBackupJobList.mEdit) ? 3 : 0;

               // start monitoring for browsers opening/closing and kill them if opening
               CloseAutoPlay.StartClosePopupThread();

                // The source device is left out of the target list only when it appears in the
                // device list and the configuration is not WinPE. Otherwise it is listed.
                mBootTargetPage.ConfigureDeviceScreen( (mIsSourceInDeviceList && !MainWindow.mBackupConfig.ConfigWinPE)
                                                    ? DeviceListDisplay.Exclude : DeviceListDisplay.Include );
                
                TabItem3Destination.IsSelected = true;
                
                GetHelpMessage(HelpStatePages.TargetDevicePage);

                // For site-licensed or scheduled runs, the Next action is queued at
                // ApplicationIdle priority. It therefore runs only after the tab switch and the
                // layout work above have been processed.
                if (BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled || ArgsIsScheduledBackup)
                {
                    // We want to simulate clicking Next button if target drive specified
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle
                        , new ThreadStart(() =>
                        {
                            MainWindow main = Application.Current.MainWindow as MainWindow;
                            // && binds tighter than ||, so the test is (!AllowTargetDuringInstall
                            // && device set) || (scheduled && full system). For example, a
                            // scheduled full-system backup advances even when the licence allows
                            // target selection.
                            if (!BackupUtilities.SiteLicenseConfig.Instance.AllowTargetDuringInstall  && main.mDevice != null 
                                || (ArgsIsScheduledBackup &&  ArgsIsFullSysBackup))
                            {
                                mBootTargetPage.BootTargetNextHandler();
                            }
                        }));
                }
                
                if (BackupUtilities.BackupConfig.Instance.ConfigProfessionalSoftware
                    || ArgsIsRestoreProcess || ArgsIsJobGuid)
                {
                    // With the ?. operator, a missing job-list page gives null rather than false.
                    // Back is then left as set above, and only an explicit false disables it.
                    if (mBackupJobListPage?.mLaunchBackup == false)
                    {
                        btnBack.IsEnabled = false;
                    }
                }

            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayBootTargetPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Show Vhd Manager Page
        /// </summary>
        private void DisplayVhdManagerPage()
        {
            try
            {
                btnBack.IsEnabled = true;
                btnNext.IsEnabled = true;
                btnBack.Visibility = Visibility.Visible;
                btnNext.Visibility = Visibility.Visible;
                // Marks the VHD path as active, which later lets DisplayConfirmPage enable Next.
                mVhdActive = true;
                
                // On the first visit the page relies on the freshly constructed control.
                // InitializeVhdPage runs only on later visits.
                if (mVhdManagerPage == null)
                {
                    mVhdManagerPage = new CtrlVhdManager();

                    Grid.SetRow(mVhdManagerPage, 1);
                    VhdManagerGrid.Children.Add(mVhdManagerPage);

                    mAppLog.LogText("DisplayVhdManagerPage: mVhdManagerPage initialized");
                }
                else
                {
                    // Call on every new execution of the page
                    mVhdManagerPage.InitializeVhdPage();
                }

                TabItemVhdManager.IsSelected = true;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayVhdManagerPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the VHD restore list with Back disabled, and switches the wizard onto the VHD
        /// path.
        /// </summary>
        private  void DisplayVhdRestorePage()
        {
            try
            {              

                btnBack.Visibility = Visibility.Visible;
                btnNext.Visibility = Visibility.Visible;
                btnBack.IsEnabled = false;
                mVhdActive = true;

                // On the first visit the control is just created and added. On later visits a
                // focus request is queued at Background priority, so it runs after the tab
                // selection below has been processed.
                if (mVhdRestorePage == null)
                {
                    mVhdRestorePage = new CtrlVhdRestore();

                    Grid.SetRow(mVhdRestorePage, 1);
                    VhdRestoreGrid.Children.Add(mVhdRestorePage);

                    mAppLog.LogText("DisplayVhdRestorePage: mVhdRestorePage initialized");
                }
                else
                {
                    // No clue why this needs to be here, but we get momentary focus otherwise
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(() =>
                    {
                        mVhdRestorePage.lvVhdView.Focus();
                    }));
                }

                TabItemVhdRestore.IsSelected = true;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayVhdRestorePage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the confirmation tab, leaving the autoplay-popup monitoring that
        /// DisplayBootTargetPage started.
        /// </summary>
        private void DisplayConfirmPage()
        {
            try
            {
                // Moving from confirm page, don't need to check browser exits anymore
                CloseAutoPlay.StopClosePopupThread();
               
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;
                btnBack.IsEnabled = true;
                // Next starts enabled only on the VHD path or for a full system backup. For
                // example, a normal system-drive backup enters this page with Next disabled.
                btnNext.IsEnabled = mVhdActive | ArgsIsFullSysBackup;

                TabItem4Confirm.IsSelected = true;
               
                // The first visit builds the page. Later visits call Initialize so that the
                // previous run's state is reset.
                if (mConfirmPage == null)
                {
                    mConfirmPage = new CtrlConfirm();

                    Grid.SetRow(mConfirmPage, 1);
                    Tab4Grid.Children.Add(mConfirmPage);

                    mAppLog.LogText("DisplayConfirmPage: mConfirmPage initialized");
                }
                else
                {
                    mConfirmPage.Initialize();
                }

                // Binds the target image to the currently chosen device, which may have changed
                // since the last visit.
                mConfirmPage.imgConfirmTaget.DataContext = mDevice;
                // Unchecked on every visit, so a confirmation from an earlier pass never carries
                // over.
                mConfirmPage.chkTab4Confirm.IsChecked = false;

                // The caption reads as a restore when running from the backup drive. Otherwise it
                // depends on the configuration: a transfer when cloning, and a backup in all other
                // cases.
                if (mBackupConfig.IsBackupDriveBooted)
                {
                    mConfirmPage.ConfirmCaption.Text = AppStrings.Page3_tbTitleRestore;
                }
                else
                {
                    mConfirmPage.ConfirmCaption.Text = mBackupConfig.ConfigCloningSoftware
                                                        ? AppStrings.Page3_tbTitleTransfer
                                                        : AppStrings.Page3_tbTitleBackup;
                }

                // Change the Tab colors
                ChangeAOSTabConfiguration(ActiveTabIndex: 3, EndTabIndex: 4, false);

                GetHelpMessage(HelpStatePages.ConfirmationPage);

                TabItem4Confirm.IsSelected = true;

                // Scheduled runs accept the target without user input by calling the click handler
                // directly with null sender and arguments.
                if (ArgsIsScheduledBackup)
                {
                    mConfirmPage.TargetDeviceAccepted_Click(null, null);
                }

            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayConfirmPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the launch-options tab. Back is disabled during an installation that allows none
        /// of the optional earlier steps.
        /// </summary>
        private void DisplayLaunchOptionsPage()
        {
            try
            {
                TabItem8OnConnect.IsSelected = true;

                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;

                // Tells Initialize whether this call created the control, so it can tell a first
                // visit from a repeat.
                bool createdPage = false;

                GetHelpMessage(HelpStatePages.LaunchOptionsPage);

                if (mLaunchOptionsPage == null)
                {
                    // The constructor receives mDevice only when the control is first made. Later
                    // visits reuse this instance.
                    mLaunchOptionsPage = new CtrlLaunchOptions(mDevice);

                    // Add the user control to the grid
                    Grid.SetRow(mLaunchOptionsPage, 1);
                    Tab8Grid.Children.Add(mLaunchOptionsPage);

                    createdPage = true;

                    mAppLog.LogText("DisplayLaunchOptionsPage: mLaunchOptionsPage initialized");
                }

                mLaunchOptionsPage.Initialize(createdPage);

                // All three site-license allowances must be off, and the run must be an
                // installation, before Back is disabled. If any one allowance is on, Back keeps
                // its previous state.
                if (ArgsIsInstallation 
                    && !BackupUtilities.SiteLicenseConfig.Instance.AllowVhdsDuringInstall
                    && !BackupUtilities.SiteLicenseConfig.Instance.AllowTargetDuringInstall
                    && !BackupUtilities.SiteLicenseConfig.Instance.AllowDataBackupDuringInstall)
                {
                    btnBack.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayLaunchOptionsPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the extra data-drive backup option and counts how many times the page has been
        /// entered.
        /// </summary>
        private void DisplaySysDataBackupPage()
        {
            try
            {
                TabSysDataBackup.IsSelected = true;
                GetHelpMessage(HelpStatePages.ExtraDataDrivePage);

                if (mSysDataBackupPage == null)
                {
                    mSysDataBackupPage = new CtrlSysDataBackupOption();

                    // Add the user control to the grid
                    Grid.SetRow(mSysDataBackupPage, 1);
                    SysDataBackupGrid.Children.Add(mSysDataBackupPage);

                    mAppLog.LogText("DisplaySysDataBackupPage: mSysDataBackupPage initialized");
                }
                else
                {
                    // Check if we are backing up a different device since the last time needing a volume status
                    if(mSysDataBackupPage.mNewStatusNeeded)
                    {
                        // The flag is cleared before the status query, so the volume status is
                        // fetched only once per device change.
                        mSysDataBackupPage.mNewStatusNeeded = false;
                        mSysDataBackupPage.GetExtraDriveStatus();
                    }
                    // Next is forced on only on repeat visits. On the first visit Next keeps
                    // whatever state it had before.
                    btnNext.IsEnabled = true;
                }
                // Incremented on every successful entry, including the first. It is skipped if
                // anything above throws.
                mSysDataBackupPage.mAccessCount++;
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplaySysDataBackupPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Chooses the Done-button mode before showing the scheduler. Mode 1 is for schedule mode,
        /// for adding or editing during installation, and for an edit. Mode 3 is for editing an
        /// existing job through the job editor, but mode 0 is used instead for BitLocker or VHD
        /// system jobs. In any other case the mode is left as it was.
        /// </summary>
        private void DisplaySchedulerPage()
        {
            try
            {
                btnNext.Visibility = Visibility.Visible;

                if (CtrlBackupJobList.mSchedule)
                {
                    MainWindowBindingSettings.Instance.IsDoneButton = 1;
                }
                else if (ArgsIsLoadJobEditor
                          && !mBackupJobListPage.mLaunchBackup
                          && CtrlBackupJobList.mEdit)
                {
                    // Edit existing job - show backup button
                    if (mBackupConfig.BitLockerEnabled || mJobs.mCurrentJob.IsVhdSystemBackup)
                    {
                        // Disable done button for BitLocker and VHD restore
                        MainWindowBindingSettings.Instance.IsDoneButton = 0;
                    }
                    else
                    {
                        MainWindowBindingSettings.Instance.IsDoneButton = 3;
                    }
                }
                else if (!mJobEditorBackupLaunch)
                {
                    // Clicked on Add, Edit or Schedule Backup buttons on callisto
                    if ((ArgsIsInstallation && mJobs.mCurrentJob.IsDataBackup)
                        || CtrlBackupJobList.mEdit)
                    {
                        MainWindowBindingSettings.Instance.IsDoneButton = 1;
                    }
                    // else special VHD job no need to set
                }
               
                TabItem9Scheduler.IsSelected = true;

                GetHelpMessage(HelpStatePages.SchedulerPage);

                if (mSchedulerPage == null)
                {
                    mSchedulerPage = new CtrlScheduler();

                    // Add the user control to the grid
                    Grid.SetRow(mSchedulerPage, 1);
                    Tab9Grid.Children.Add(mSchedulerPage);

                    mAppLog.LogText("DisplaySchedulerPage: mSchedulerPage initialized");
                }
                else
                {
                    mSchedulerPage.InitializeSchedule();
                }

                // The flashing caption is queued at Background priority, so it is applied after
                // the dispatcher work caused by creating or reinitializing the page.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background
                        , new ThreadStart(() =>
                        {
                            mSchedulerPage.mFlashingTextBinding.FlashingText = AppStrings.Scheduler_Create;
                        }));

                // Back is disabled only when a site licence is active, none of the three
                // during-install allowances is set, and the schedule option is on. For example,
                // licence on, all allowances off and OptionSchedule true gives false.
                btnBack.IsEnabled = (!BackupUtilities.SiteLicenseConfig.Instance.SiteLicenseEnabled
                                    || BackupUtilities.SiteLicenseConfig.Instance.AllowOptionsDuringInstall
                                    || BackupUtilities.SiteLicenseConfig.Instance.AllowVhdsDuringInstall
                                    || BackupUtilities.SiteLicenseConfig.Instance.AllowTargetDuringInstall
                                    || !BackupUtilities.SiteLicenseConfig.Instance.OptionSchedule);

            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplaySchedulerPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the reduce-transfer tab. For professional or secure-boot runs it either advances
        /// automatically or reports that the target is too small.
        /// </summary>
        private void DisplayReduceTransferPage()
        {
            try
            {
                btnNext.Visibility = Visibility.Visible;
                btnBack.Visibility = Visibility.Visible;

                TabItem2ReduceTransfer.IsSelected = true;

                // Next is enabled when the selected total is at least the exclusion total. For
                // example, 50 GB selected against a 40 GB exclusion total enables Next, but 30 GB
                // against 40 GB does not.
                btnNext.IsEnabled = BackupSettings.Shared.ScanningForDataExclusion.Inst.mSelectedTotal
                                        >= BackupSettings.Shared.ScanningForDataExclusion.Inst.mExclusionTotal;

                GetHelpMessage(HelpStatePages.ReduceTransferPage);

                if (mReduceTransferPage == null)
                {
                    mReduceTransferPage = new CtrlReduceTransfer();

                    // Add the user control to the grid
                    Grid.SetRow(mReduceTransferPage, 1);
                    Tab2Grid.Children.Add(mReduceTransferPage);

                    mAppLog.LogText("DisplayReduceTransferPage: mReduceTransferPage initialized");
                }
              
                // True only for executive software when the launch-options checkbox is ticked. If
                // that page was never created, ?. yields null, and null == true is false.
                bool excludeFolder = (BackupUtilities.BackupConfig.Instance.ConfigExecutiveSoftware
                                        && mLaunchOptionsPage?.chkExcludeData.IsChecked == true);

                // When folders are already excluded, temp removal is locked on and recycle-bin
                // emptying is locked off, so the user cannot change either choice here.
                mReduceTransferPage.chkRemoveTemp.IsEnabled = !excludeFolder;
                if (!mReduceTransferPage.chkRemoveTemp.IsEnabled)
                {
                    mReduceTransferPage.chkRemoveTemp.IsChecked = true; // force per personalization options
                }
                mReduceTransferPage.chkEmptyRecycleBin.IsEnabled = !excludeFolder;
                if (!mReduceTransferPage.chkEmptyRecycleBin.IsEnabled)
                {
                    mReduceTransferPage.chkEmptyRecycleBin.IsChecked = false;
                }
                // The download-folder option is offered only when temp removal is unchecked and
                // folder exclusion is off.
                mReduceTransferPage.ToggleDownloadFolder(
                    mReduceTransferPage.chkRemoveTemp.IsChecked == false && !excludeFolder);

                mReduceTransferPage.chkRemoveTemp.ToolTip = excludeFolder
                    ? "You previously selected to exclude unneeded folders,\nso this option is not available here."
                    : AppStrings.Ssd_Tooltip_ExcludeFolders;
                mReduceTransferPage.chkEmptyRecycleBin.ToolTip = excludeFolder
                    ? "You previously selected to exclude unneeded folders,\nso this option is not available here."
                    : AppStrings.Ssd_Tooltip_ExcludeTrash;
                
                mReduceTransferPage.mFlashingTextBinding.FlashingText = AppStrings.Ssd_Msg_DataFitsNot;
                mReduceTransferPage.tbRemoveTempTotal.Text = BackupUtilities.ExtensionMethods.ToFileSize(
                                                                BackupSettings.Shared.ScanningForDataExclusion.Inst.mTempFolderTotal);
                // Requires mDevice to be set by an earlier page.
                mReduceTransferPage.tbTargetModel.Text = mDevice.DeviceModel;

                if (mBackupConfig.ConfigProfessionalSoftware || mBackupConfig.ConfigSecureBootSoftware)
                {
                    if (!ArgsIsRestoreProcess)
                    {
                        // When the data fits, the page advances immediately and synchronously
                        // rather than through a queued dispatcher call.
                        if (btnNext.IsEnabled)
                        {
                            // Enough room on drive, so automatically go to next page
                            mReduceTransferPage.ReduceTransferNextHandler();
                        }
                        else
                        {
                            // An adorner covers MainDock while the modal dialog is open. It is
                            // removed once ShowDialog returns.
                            mAdroner.ExcludeItemParent = MainDock;
                            AdornerLayer.GetAdornerLayer(MainDock).Add(mAdroner);
                            string instruct = String.Empty;
                            try
                            {
                                instruct = "The capacity of the selected drive is not large enough.\r\n" +
                                    "\r\nSystem Size:\t";
                                // This branch runs only when the selected total is below the
                                // exclusion total, so the subtraction adds the shortfall to the
                                // capacity. For example, capacity 500 GB, exclusion 50 GB and
                                // selected 30 GB give 520 GB, shown as 534 GB with the 14 GB
                                // overhead.
                                var size = BackupSettings.Shared.ScanningForDataExclusion.Inst.mTargetCapacity
                                    - (BackupSettings.Shared.ScanningForDataExclusion.Inst.mSelectedTotal
                                       - BackupSettings.Shared.ScanningForDataExclusion.Inst.mExclusionTotal);
                                instruct += BackupUtilities.ExtensionMethods.ToFileSize(size, 0);
                                // 14UL * 1024 * 1024 * 1024 is 15,032,385,536 bytes. It is added
                                // before formatting, to show the total space needed.
                                instruct += " + 14GB overhead = " + BackupUtilities.ExtensionMethods.ToFileSize(size + 14UL * 1024 * 1024 * 1024, 0);
                                instruct += "\r\nTarget Size:\t";
                                instruct += mDevice.DeviceCapacityStr;
                                instruct += "\r\n\r\nPlease connect a drive with more capacity.";
                            }
                            catch (Exception) // Exception shouldn't happen, but override with default anyway
                            {
                                // If building the detailed size message fails, a shorter message
                                // without the sizes is used instead.
                                instruct = "The capacity of the selected drive is not large enough.\r\n" +
                                    "\r\nPlease connect a drive with more capacity.";
                            }

                            PopupDialog dialog = new PopupDialog(AppStrings.BackupResult_Inaccessible,
                                                                    instruct, false);
                                dialog.ShowDialog();
                            AdornerLayer.GetAdornerLayer(MainDock).Remove(mAdroner);

                            // Clears the scan total, the current device and the static tree root,
                            // so the next device choice starts a fresh scan and a redrawn tree.
                            BackupSettings.Shared.ScanningForDataExclusion.Inst.mSelectedTotal = 0;
                            mCurrentDevice = String.Empty;
                            // Reset root so that is redrawn
                            BackupSettings.TreeBrowser.Controllers.DirectorySelectorController.mRootItemStatic = null;

                            // Remove this page so it's not accessible
                            Tab2Grid.Children.Remove(mReduceTransferPage);
                            // Nulling the field after removing the control means the next visit
                            // builds a new page. The wizard then goes back to the target-device
                            // page from inside this try block.
                            mReduceTransferPage = null;
                            DisplayBootTargetPage();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayReduceTransferPage: Exception error=" + ex.Message);
            }
        }
    }
}
