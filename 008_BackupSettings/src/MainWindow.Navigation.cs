/*
 * Routes the wizard's Next and Back buttons. Each handler checks which tab item is selected. From
 * that, the current job, the product configuration flags and the site-license switches, it shows
 * another page through DisplayUiPage, selects a tab directly, or hands off to that page's own next
 * or back handler. The handlers share state through window fields (current job, current device,
 * reduce-transfer flags, page instances) and through the static CtrlBackupJobList.mEdit and
 * MainWindowBindingSettings.Instance.IsDoneButton values, which they both read and reset.
 * SchedulerNextHandler holds the Next logic for the scheduler tab.
 */
using System.Windows;
using System.Windows.Controls;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using Shared;

namespace BackupSettings
{
    // ReSharper disable InconsistentNaming
    public partial class MainWindow
    {
        /// <summary>
        /// Tests the selected tab in one else-if chain, so at most one branch acts per click. Many
        /// branches return right after choosing a page so that later steps in the same branch
        /// cannot choose a second one.
        /// </summary>
        public void Next_ClickHandler(object sender, RoutedEventArgs e)
        {
            // The PE-install tab has no branch of its own. Selecting the destination tab here,
            // before the chain of tests, passes this click to the destination branch further down.
            if (TabPeInstall.IsSelected) TabItem3Destination.IsSelected = true;

            // The install and introduction tabs both move on to the boot target page.
            if (TabItem1Install.IsSelected)
            {
                DisplayUiPage(UiPage.BootTargetPage);
            }
            else if (TabItemIntroduction.IsSelected)
            {
                DisplayUiPage(UiPage.BootTargetPage);
            }
            else if (TabItemInstallBackup.IsSelected)
            {
                // The install-backup page works out its own next step.
                mInstallBackupPage.InstallBackupNextHandler();
            }
            else if (TabItem8OnConnect.IsSelected)
            {
                // Flushes the launch options first, so the schedule checkbox and the job read
                // below reflect this page.
                mLaunchOptionsPage.FlushLaunchOptions();

                // When IsDoneButton is 3, the whole schedule decision is skipped and control falls
                // straight to the edit or install branches below.
                if (MainWindowBindingSettings.Instance.IsDoneButton != 3)
                {
                    // Scheduler is not needed for restore process
                    if (mLaunchOptionsPage.chkCreateSchedule.IsChecked == false)
                    {
                        // No schedule wanted: the job's schedule is removed and the change
                        // flushed, then the shadow drive state is checked. A VHD system backup
                        // still goes on to the full-system scheduler page and stops there.
                        mJobs.mCurrentJob.RemoveSchedule();
                        mJobs.mCurrentJob.FlushJobChanges();
                        CheckIfShadowDriveWasDisabled();

                        if (mJobs.mCurrentJob.IsVhdSystemBackup)
                        {
                            DisplayUiPage(UiPage.FullSystemSchedulerPage);
                            return;
                        }
                    }
                    else
                    {
                        // A requested schedule is set up on the scheduler page. Returning keeps
                        // the edit and install branches below from also choosing a page.
                        DisplayUiPage(UiPage.SchedulerPage);
                        return;
                    }
                }


                // Reached with IsDoneButton 3, or with no schedule for a non-VHD job.
                if (CtrlBackupJobList.mEdit)
                {
                    // The flag is reset to 0 before leaving, so the next pass through this tab
                    // runs the schedule handling above again.
                    if (MainWindowBindingSettings.Instance.IsDoneButton == 3)
                    {
                        // Finish due to field change happened in reduce transfer page
                        MainWindowBindingSettings.Instance.IsDoneButton = 0;
                        DisplayUiPage(UiPage.BackupJobListPage);
                        return;
                    }

                    if (mJobs.mCurrentJob.IsVhdSystemBackup)
                    {
                        // When in edit mode, vhd createion is put to the side..
                        DisplayUiPage(UiPage.VhdManagerPage);
                        return;
                    }

                    // Edit mode: encryption is offered only on a Pro edition where BitLocker is
                    // not flagged unsupported. Otherwise editing ends at the job list.
                    if (OSVersionInfo.IsProVersion && !mBackupConfig.BitLockerNotSupported)
                    {
                        DisplayUiPage(UiPage.EncryptionPage);
                    }
                    else
                    {
                        DisplayUiPage(UiPage.BackupJobListPage);
                    }
                }
                else
                {
                    // New job: an Executive or Professional configuration making a non-VHD system
                    // backup, with the site license allowing the extra drive, goes to the
                    // system/data backup page with Back enabled.
                    if ((mBackupConfig.ConfigExecutiveSoftware || mBackupConfig.ConfigProfessionalSoftware) &&
                        (mJobs.mCurrentJob.IsSystemBackup && !mJobs.mCurrentJob.IsVhdSystemBackup &&
                         SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall))
                    {
                        btnBack.IsEnabled = true;
                        DisplayUiPage(UiPage.SysDataBackupPage);
                        return;
                    }

                    // Otherwise, with reduce-transfer active and no minimal-boot-device option,
                    // the reduce-transfer page's Init is called instead of DisplayUiPage.
                    if (mReduceTrnsActive && !SiteLicenseConfig.Instance.OptionMinimalBootDevice)
                    {
                        mReduceTransferPage.Init();
                    }
                    else
                    {
                        DisplayUiPage(UiPage.SysDataBackupPage);
                    }
                }
            }
            else if (TabItem9Scheduler.IsSelected)
            {
                // Clears the static schedule flag before the scheduler's next logic runs.
                CtrlBackupJobList.mSchedule = false;

                if (mJobs.mCurrentJob.IsVhdSystemBackup)
                {
                    SchedulerNextHandler();
                }
                else
                {
                    SchedulerNextHandler();
                }
            }
            else if (TabItemFullSystem.IsSelected)
            {
                // UpdateHostCapacity returning false keeps the user on this tab.
                if (!mFullSystemSchedulerPage.UpdateHostCapacity())
                    return;

                // For a VHD backup whose target the formatter flagged as too small, the chosen
                // device name is cleared. The null-conditional makes a missing formatter page
                // count as not too small.
                if (mJobs.mCurrentJob.IsVhdSystemBackup && mFormatterPage?.mIsTargetDevTooSmall == true)
                {
                    mCurrentDevice = string.Empty;
                }

                // Edit mode returns to the job list; a new job goes on to the formatter.
                if (CtrlBackupJobList.mEdit)
                {
                    DisplayUiPage(UiPage.BackupJobListPage);
                }
                else
                {
                    LaunchFormatterScreen();
                }
            }
            else if (TabItem2ReduceTransfer.IsSelected)
            {
                // The reduce-transfer page picks its own next page.
                mReduceTransferPage.ReduceTransferNextHandler();
            }
            else if (TabItem5Formatter.IsSelected)
            {
                // Blocks Next when an extra data drive is requested and the last column of the
                // formatter's partition grid still has width. The message reads that width as free
                // space at the end of the backup drive. For a grid with four columns, this reads
                // ColumnDefinitions[3]. A null page on either side makes the comparison false, so
                // the check passes.
                if (mSysDataBackupPage?.toggleCreateDataDrive.IsChecked == true && mFormatterPage?.grdTab5TrgParts.ColumnDefinitions[mFormatterPage.grdTab5TrgParts.ColumnDefinitions.Count - 1].ActualWidth > 0.0)
                {
                    new Dialogs.PopupDialog(global::Shared.SkinSettingsAccess.ProductName,
                        "When creating an extra drive, you can not leave\r\nfree space at the end of your backup drive.",
                        false).ShowDialog();
                    return;
                }

                // Encryption comes next only when all of these hold: not a Professional or
                // Survival configuration, BitLocker supported, no VHD active, and a Pro edition.
                // Even then, a site license must be off or must allow BitLocker during install.
                // Every other case goes to the confirm page.
                if (!mBackupConfig.ConfigProfessionalSoftware && !mBackupConfig.ConfigSurvivalSoftware && mBackupConfig.BitLockerSupported && !mVhdActive && OSVersionInfo.IsProVersion)
                {
                    if (!SiteLicenseConfig.Instance.SiteLicenseEnabled || SiteLicenseConfig.Instance.AllowBitLockerDuringInstall)
                    {
                        DisplayUiPage(UiPage.EncryptionPage);
                        return;
                    }
                }

                DisplayUiPage(UiPage.ConfirmPage);
            }
            else if (TabItemCloudResults.IsSelected)
            {
                // Cloud results move straight on to the confirm page.
                DisplayUiPage(UiPage.ConfirmPage);
            }
            else if (TabItemEncryption.IsSelected)
            {
                // The encryption page decides what follows it.
                mEncryptionPage.NextHandler();
            }
            else if (TabItem4Confirm.IsSelected)
            {
                // Next on the confirm tab acts as the accept button, passing a null sender and
                // null arguments.
                mConfirmPage.TargetDeviceAccepted_Click(null, null);
            }
            else if (TabItem3Destination.IsSelected)
            {
                if (CtrlBackupJobList.mEdit)
                {
                    // Called when coming from the job editor and target selection changes.
                    mBootTargetPage.ChangeBackupTarget();
                    DisplayUiPage(UiPage.LaunchOptionsPage);
                }
                else
                {
                    // New job: without the site-license option for install-time options, the boot
                    // target page's own next step is skipped and the formatter opens directly.
                    if (!SiteLicenseConfig.Instance.AllowOptionsDuringInstall)
                    {
                        LaunchFormatterScreen();
                    }
                    else
                    {
                        mBootTargetPage.BootTargetNextHandler();
                    }
                }
            }
            else if (TabItemVhdManager.IsSelected)
            {
                // IsDoneButton 1 ends the VHD manager session. Edit mode and the load-VHD-manager
                // argument are cleared before the job list is shown.
                if (MainWindowBindingSettings.Instance.IsDoneButton == 1)
                {
                    CtrlBackupJobList.mEdit = false;
                    ArgsIsLoadVhdManager = false;
                    DisplayUiPage(UiPage.BackupJobListPage);
                }
                else
                {
                    mVhdManagerPage.VhdManagerNextHandler();
                }
            }
            else if (TabItemVhdRestore.IsSelected)
            {
                // The VHD restore and system-or-VHD pages each run their own next handler.
                mVhdRestorePage.VhdRestoreNextHandler();
            }
            else if (TabItemSystemOrVhd.IsSelected)
            {
                mSystemOrVhdPage.SystemOrVhdNextHandler();
            }
            else if (TabItem6Backup.IsSelected)
            {
                // The in-progress and results pages decide their own next step.
                mBackupInProgressPage.InProgressNextHandler();
            }
            else if (TabItem7Results.IsSelected)
            {
                mBackupResultsPage.ResultsNextHandler();
            }

            else if (TabSysDataBackup.IsSelected)
            {
                // Logs the values that the formatter decision below depends on.
                mAppLog.LogText("Next_ClickHandler: mFormatterPage == null -> " + (mFormatterPage == null));
                mAppLog.LogText("Next_ClickHandler: mDataVaultExists=" + mSysDataBackupPage.mDataVaultExists);
                mAppLog.LogText("Next_ClickHandler: mDataVaultStatusChanged=" + mSysDataBackupPage.mDataVaultStatusChanged);

                // Reduce-transfer comes first unless it was cancelled or the minimal boot device
                // option is set.
                if (mReduceTrnsActive && !mReduceTrnsCancelled && !SiteLicenseConfig.Instance.OptionMinimalBootDevice)
                {
                    DisplayUiPage(UiPage.ReduceTransferPage);
                }
                else
                {
                    // The formatter is launched in any of these cases: it was never created, the
                    // user asked to edit the drive layout, the target device differs from the one
                    // last recorded, reduce-transfer was cancelled, or the data vault status
                    // changed. Otherwise the existing layout is kept and the wizard goes to
                    // encryption or confirm.
                    if ((mFormatterPage == null) ||
                        (mSysDataBackupPage.toggleEditDriveConfig.IsChecked == true) ||
                        (mDevice.DeviceSignature != mBootTargetPage.mPreviousDevice) ||
                        mReduceTrnsCancelled ||
                        mSysDataBackupPage.mDataVaultStatusChanged)
                    {
                        LaunchFormatterScreen();
                    }
                    else
                    {
                        // Encryption here needs all five conditions: BitLocker support, Executive
                        // configuration, a Pro edition, and both site-license BitLocker switches.
                        if (mBackupConfig.BitLockerSupported && mBackupConfig.ConfigExecutiveSoftware && OSVersionInfo.IsProVersion && SiteLicenseConfig.Instance.AllowBitLocker && SiteLicenseConfig.Instance.AllowBitLockerDuringInstall)
                        {
                            DisplayUiPage(UiPage.EncryptionPage);
                        }
                        else
                        {
                            DisplayUiPage(UiPage.ConfirmPage);
                        }
                    }
                }

                // Runs after the page choice above, so the formatter test on this click still
                // compares against the old device. For example, a change from signature A to B
                // launches the formatter and only then records B.
                if (mDevice.DeviceSignature != mBootTargetPage.mPreviousDevice)
                {
                    // track the change, but don't change the destination until screen is left
                    mBootTargetPage.mPreviousDevice = mDevice.DeviceSignature;
                }
            }
        }

        /// <summary>
        /// Flushes the scheduler page, marks whether the job has a full-system schedule, then picks
        /// the page after scheduling. Branches are tried in this order: a pending done flag,
        /// edit-mode encryption, reduce-transfer, the extra-drive page, and finally the VHD or
        /// formatter path.
        /// </summary>
        public void SchedulerNextHandler()
        {
            // With no scheduler page loaded, nothing is flushed and the flag below becomes false.
            mSchedulerPage?.FlushAndRebuildSchedule();

            // For example, a backup mask of 0, or no scheduler page at all, gives false; any
            // nonzero mask gives true.
            mJobs.mCurrentJob.IsFullSystemSchedule = mSchedulerPage != null && mSchedulerPage.mBackupMask != 0;

            // Any nonzero IsDoneButton is reset to 0 and ends at the job list, so the flag only
            // affects this one pass.
            if (MainWindowBindingSettings.Instance.IsDoneButton != 0)
            {
                MainWindowBindingSettings.Instance.IsDoneButton = 0;
                DisplayUiPage(UiPage.BackupJobListPage);
            }
            else
            {
                if (CtrlBackupJobList.mEdit)
                {
                    // In edit mode, a non-VHD job goes to encryption when the configuration is not
                    // Professional, BitLocker is not flagged unsupported and the edition is Pro. A
                    // null job or current job makes the comparison with false fail, which skips
                    // encryption.
                    if (mJobs?.mCurrentJob?.IsVhdSystemBackup == false && !mBackupConfig.ConfigProfessionalSoftware && !mBackupConfig.BitLockerNotSupported && OSVersionInfo.IsProVersion)
                    {
                        DisplayUiPage(UiPage.EncryptionPage);
                        return;
                    }
                }

                // Reduce-transfer comes next only when the site license does not allow the extra
                // drive during install. The page is shown if it does not exist yet and
                // re-initialised if it does; either way nothing later in the method runs.
                if (mReduceTrnsActive && !SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall)
                {
                    if (mReduceTransferPage == null)
                    {
                        DisplayUiPage(UiPage.ReduceTransferPage);
                    }
                    else
                    {
                        mReduceTransferPage.Init();
                    }

                    return;
                }

                // An Executive or Professional configuration on a non-VHD job, with the
                // extra-drive permission, goes to the system/data backup page.
                if ((mBackupConfig.ConfigExecutiveSoftware || mBackupConfig.ConfigProfessionalSoftware) &&
                        (!mJobs.mCurrentJob.IsVhdSystemBackup && SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall))
                {
                    DisplayUiPage(UiPage.SysDataBackupPage);
                    return;
                }

                // Remaining cases: VHD jobs go through the full-system scheduler page, and other
                // jobs go straight to the formatter.
                if (mJobs.mCurrentJob.IsVhdSystemBackup)
                    DisplayUiPage(UiPage.FullSystemSchedulerPage);
                else
                    LaunchFormatterScreen();
            }
        }

        /// <summary>
        /// Works out the previous page from the selected tab. The answer depends on which optional
        /// pages the configuration flags and the site license let the user visit on the way
        /// forward. With a site license, the Allow…DuringInstall switches are usually tried from
        /// the nearest earlier page backwards until one is allowed.
        /// </summary>
        private void Back_ClickHandler(object sender, RoutedEventArgs e)
        {
            // Set on every Back click before any branch runs; nothing in this file clears it.
            mBackDuringInstall = true;

            if (TabItem8OnConnect.IsSelected)
            {
                // For a VHD job, Back returns directly to the VHD manager tab and restores its
                // browse hint. Back is disabled when the window was opened for a specific job
                // GUID.
                if (mJobs.mCurrentJob.IsVhdSystemBackup)
                {
                    if (ArgsIsJobGuid)
                        btnBack.IsEnabled = false;

                    TabItemVhdManager.IsSelected = true;
                    mVhdManagerPage.mFlashingTextBinding.FlashingText = AppStrings.Vhd_BrowseDesc;

                    return;
                }

                if (CtrlBackupJobList.mEdit)
                {
                    DisplayUiPage(UiPage.BackupJobListPage);
                }
                else
                {
                    // Without a site license, Back goes to the boot target. With one, the nearest
                    // allowed earlier page is chosen, falling back to the install page.
                    if (SiteLicenseConfig.Instance.SiteLicenseEnabled)
                    {
                        if (SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                            DisplayUiPage(UiPage.BootTargetPage);
                        else if (SiteLicenseConfig.Instance.AllowVhdsDuringInstall)
                            DisplayUiPage(UiPage.SystemOrVhdPage);
                        else
                            DisplayUiPage(UiPage.InstallPage);
                    }
                    else
                    {
                        DisplayUiPage(UiPage.BootTargetPage);
                    }
                }

                // Back stays enabled on the page reached only for non-Professional, non-restore
                // runs whose site license allows VHDs during install.
                btnBack.IsEnabled = !mBackupConfig.ConfigProfessionalSoftware && !ArgsIsRestoreProcess &&
                                    SiteLicenseConfig.Instance.AllowVhdsDuringInstall;
            }
            else if (TabItem9Scheduler.IsSelected)
            {
                // Clears IsDoneButton so that a later SchedulerNextHandler call does not take its
                // done branch.
                MainWindowBindingSettings.Instance.IsDoneButton = 0;

                // A site license that allows none of options, target or VHDs matches no branch
                // here, so no page is chosen.
                if (SiteLicenseConfig.Instance.SiteLicenseEnabled)
                {
                    if (SiteLicenseConfig.Instance.AllowOptionsDuringInstall)
                        DisplayUiPage(UiPage.LaunchOptionsPage);
                    else if (SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                        DisplayUiPage(UiPage.BootTargetPage);
                    else if (SiteLicenseConfig.Instance.AllowVhdsDuringInstall)
                        DisplayUiPage(UiPage.SystemOrVhdPage);
                }
                else
                {
                    DisplayUiPage(UiPage.LaunchOptionsPage);
                }
            }
            else if (TabItemFullSystem.IsSelected)
            {
                // The full-system page is reached either from the scheduler or straight from
                // launch options, depending on the schedule checkbox.
                if (mLaunchOptionsPage.chkCreateSchedule.IsChecked == true)
                {
                    DisplayUiPage(UiPage.SchedulerPage);
                }
                else
                {
                    DisplayUiPage(UiPage.LaunchOptionsPage);
                }
            }
            else if (TabItemEncryption.IsSelected)
            {
                if (CtrlBackupJobList.mEdit)
                {
                    if (mLaunchOptionsPage.chkCreateSchedule.IsChecked == true)
                    {
                        DisplayUiPage(UiPage.SchedulerPage);
                    }
                    else
                    {
                        DisplayUiPage(UiPage.LaunchOptionsPage);
                    }
                }
                else
                {
                    // The same test appears three times below: a system/data page exists, and
                    // either an existing data vault has the create-drive toggle on, or the
                    // edit-drive-config toggle is off. Because && binds tighter than ||, a present
                    // vault with the create toggle on passes even when the edit toggle is on. If
                    // the test passes here, with reduce-transfer active and no minimal boot
                    // device, Back goes to reduce-transfer.
                    if (mReduceTrnsActive && (mSysDataBackupPage != null && (mSysDataBackupPage.mDataVaultExists && mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true || mSysDataBackupPage.toggleEditDriveConfig.IsChecked == false)) && !SiteLicenseConfig.Instance.OptionMinimalBootDevice)
                    {
                        DisplayUiPage(UiPage.ReduceTransferPage);
                    }
                    else
                    {
                        if (!ArgsIsRestoreProcess && (mSysDataBackupPage != null && (mSysDataBackupPage.mDataVaultExists && mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true || mSysDataBackupPage.toggleEditDriveConfig.IsChecked == false)))
                        {
                            // Back is disabled only when a site license is on and forbids options,
                            // target and VHDs during install. For example, with all three allowed
                            // it stays enabled.
                            btnBack.IsEnabled = !(SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowOptionsDuringInstall && !SiteLicenseConfig.Instance.AllowTargetDuringInstall && !SiteLicenseConfig.Instance.AllowVhdsDuringInstall);
                            DisplayUiPage(UiPage.SysDataBackupPage);
                        }
                        else
                        {
                            // This mirrors the forward path, where the system/data page is shown
                            // only with the extra-drive permission; without it, Back goes to
                            // launch options.
                            if (!SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall && (mSysDataBackupPage != null && (mSysDataBackupPage.mDataVaultExists && mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true || mSysDataBackupPage.toggleEditDriveConfig.IsChecked == false)))
                            {
                                DisplayUiPage(UiPage.LaunchOptionsPage);
                            }
                            else
                            {
                                // Otherwise Back returns to the formatter by selecting its tab
                                // directly, refreshing its help text and enabling Next. The
                                // Back-button test here also includes the extra-drive switch.
                                GetHelpMessage(HelpStatePages.FormatConfigPage);
                                btnBack.IsEnabled = !(SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowOptionsDuringInstall && !SiteLicenseConfig.Instance.AllowTargetDuringInstall && !SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall && !SiteLicenseConfig.Instance.AllowVhdsDuringInstall);
                                btnNext.IsEnabled = true;
                                TabItem5Formatter.IsSelected = true;
                            }
                        }
                    }
                }
            }
            else if (TabItem4Confirm.IsSelected)
            {
                // Leaving confirm unticks the acceptance checkbox, so it starts unticked on the
                // next visit, and makes Next visible again.
                mConfirmPage.chkTab4Confirm.IsChecked = false;
                btnNext.Visibility = Visibility.Visible;

                mFormatterPage.mFlashingTextBinding.FlashingText = AppStrings.Page4_tbTitle;

                // Uses the same encryption conditions as the forward formatter branch. With a site
                // license, the nearest allowed earlier page is taken, from encryption down to
                // install.
                if (!mBackupConfig.ConfigProfessionalSoftware && mBackupConfig.BitLockerSupported && OSVersionInfo.IsProVersion && !mVhdActive)
                {
                    if (SiteLicenseConfig.Instance.SiteLicenseEnabled)
                    {
                        if (SiteLicenseConfig.Instance.AllowBitLockerDuringInstall)
                            DisplayUiPage(UiPage.EncryptionPage);
                        else if (SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall)
                            DisplayUiPage(UiPage.SysDataBackupPage);
                        else if (SiteLicenseConfig.Instance.AllowOptionsDuringInstall)
                            DisplayUiPage(UiPage.LaunchOptionsPage);
                        else if (SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                            DisplayUiPage(UiPage.BootTargetPage);
                        else if (SiteLicenseConfig.Instance.AllowVhdsDuringInstall)
                            DisplayUiPage(UiPage.SystemOrVhdPage);
                        else
                            DisplayUiPage(UiPage.InstallPage);
                    }
                    else
                    {
                        DisplayUiPage(UiPage.EncryptionPage);
                    }
                }
                else
                {
                    // VHD jobs return to the formatter with Next enabled.
                    if (mJobs.mCurrentJob.IsVhdSystemBackup)
                    {
                        btnNext.IsEnabled = true;
                        DisplayUiPage(UiPage.FormatterPage);
                    }
                    else
                    {
                        // The Executive configuration returns to the system/data page when a data
                        // vault exists and the create toggle is on, or when the edit-drive-config
                        // toggle is off.
                        if (mBackupConfig.ConfigExecutiveSoftware && ((mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true && mSysDataBackupPage.mDataVaultExists) ||
                            mSysDataBackupPage.toggleEditDriveConfig.IsChecked == false))
                        {
                            DisplayUiPage(UiPage.SysDataBackupPage);
                        }
                        else
                        {
                            // Professional non-restore runs with the edit toggle off go to
                            // reduce-transfer when it is active, and otherwise to the system/data
                            // page.
                            if (mBackupConfig.ConfigProfessionalSoftware && !ArgsIsRestoreProcess)
                            {
                                btnNext.IsEnabled = true;

                                if (mSysDataBackupPage.toggleEditDriveConfig.IsChecked == false)
                                {
                                    if (mReduceTrnsActive)
                                        DisplayUiPage(UiPage.ReduceTransferPage);
                                    else
                                        DisplayUiPage(UiPage.SysDataBackupPage);

                                    return;
                                }
                            }

                            // Everything else lands on the formatter tab. Back is then disabled
                            // when a site license forbids options, target and VHDs during install
                            // and has no schedule option.
                            GetHelpMessage(HelpStatePages.FormatConfigPage);
                            btnNext.IsEnabled = true;
                            TabItem5Formatter.IsSelected = true;

                            if (SiteLicenseConfig.Instance.SiteLicenseEnabled && !SiteLicenseConfig.Instance.AllowOptionsDuringInstall && !SiteLicenseConfig.Instance.AllowTargetDuringInstall && !SiteLicenseConfig.Instance.AllowVhdsDuringInstall && !SiteLicenseConfig.Instance.OptionSchedule)
                                btnBack.IsEnabled = false;
                        }
                    }
                }
            }
            else
            {
                // Cloud results return to the formatter tab with its help text.
                if (TabItemCloudResults.IsSelected)
                {
                    GetHelpMessage(HelpStatePages.FormatConfigPage);
                    TabItem5Formatter.IsSelected = true;
                }
                else
                {
                    // The formatter and reduce-transfer tabs share this back path.
                    if (TabItem5Formatter.IsSelected || TabItem2ReduceTransfer.IsSelected)
                    {
                        // From the formatter, reduce-transfer is the previous page when active,
                        // unless the minimal boot device option is set outside a restore. The
                        // TabItem2 test stops Back on the reduce-transfer tab from choosing that
                        // same page again.
                        if (!SiteLicenseConfig.Instance.OptionMinimalBootDevice ||
                            ArgsIsRestoreProcess)
                        {
                            if (!TabItem2ReduceTransfer.IsSelected && mReduceTrnsActive)
                            {
                                DisplayUiPage(UiPage.ReduceTransferPage);
                                return;
                            }
                        }

                        // Non-restore Executive or Professional system backups that are not VHD
                        // retrace the optional pages in this order: extra drive, scheduler, the
                        // nearest allowed options, target or VHD page, and finally the job list or
                        // install page.
                        if (!ArgsIsRestoreProcess)
                        {
                            if (mBackupConfig.ConfigExecutiveSoftware || mBackupConfig.ConfigProfessionalSoftware)
                            {
                                if (mJobs.mCurrentJob.IsSystemBackup && !mJobs.mCurrentJob.IsVhdSystemBackup)
                                {
                                    if ((mBackupConfig.ConfigExecutiveSoftware ||
                                         mBackupConfig.ConfigProfessionalSoftware) &&
                                        SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall)
                                    {
                                        // Back is disabled only under a site license that forbids
                                        // options, target and VHDs during install.
                                        btnBack.IsEnabled = !(SiteLicenseConfig.Instance.SiteLicenseEnabled &&
                                                            !SiteLicenseConfig.Instance.AllowOptionsDuringInstall &&
                                                            !SiteLicenseConfig.Instance.AllowTargetDuringInstall &&
                                                            !SiteLicenseConfig.Instance.AllowVhdsDuringInstall);

                                        DisplayUiPage(UiPage.SysDataBackupPage);
                                        return;
                                    }

                                    if (mLaunchOptionsPage?.chkCreateSchedule.IsChecked == true)
                                    {
                                        DisplayUiPage(UiPage.SchedulerPage);
                                        return;
                                    }

                                    if (!SiteLicenseConfig.Instance.AllowOptionsDuringInstall)
                                    {
                                        if (!SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                                        {
                                            if (!SiteLicenseConfig.Instance.AllowVhdsDuringInstall)
                                            {
                                                // With none of the three allowed, a backup launched
                                                // from the job list returns there; otherwise Back
                                                // goes to install.
                                                if (mBackupJobListPage != null && mBackupJobListPage.mLaunchBackup)
                                                {
                                                    DisplayUiPage(UiPage.BackupJobListPage);
                                                }
                                                else
                                                {
                                                    DisplayUiPage(UiPage.InstallPage);
                                                }
                                            }
                                            else
                                            {
                                                DisplayUiPage(UiPage.SystemOrVhdPage);
                                            }
                                        }
                                        else
                                        {
                                            DisplayUiPage(UiPage.BootTargetPage);
                                        }
                                    }
                                    else
                                    {
                                        DisplayUiPage(UiPage.LaunchOptionsPage);
                                    }

                                    // Every path in this system-backup block returns here, so the
                                    // cloning and VHD handling below does not run.
                                    return;
                                }
                            }
                        }

                        // Remaining cases go back towards target selection. The tab configuration
                        // is changed with the values shown, the partition grid is hidden and Next
                        // is enabled.
                        ChangeAOSTabConfiguration(3, 2, false);
                        mFormatterPage.grdTab5TrgParts.Visibility = Visibility.Hidden;
                        btnNext.IsEnabled = true;

                        // The cloning configuration selects the destination tab directly instead
                        // of going through DisplayUiPage.
                        if (mBackupConfig.ConfigCloningSoftware)
                        {
                            GetHelpMessage(HelpStatePages.TargetDevicePage);
                            TabItem3Destination.IsSelected = true;
                            /* Fixes #2877: Cloning Application is not able to select Target device */
                            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (System.Threading.ThreadStart)delegate
                            {
                                // Queued at SystemIdle priority, so it runs after the tab switch
                                // has been processed. It marks as selected only the device whose
                                // signature matches mDevice and clears every other device.
                                foreach (var device in devices._devices)
                                    device.IsDeviceSelected = device.DeviceSignature == this.mDevice.DeviceSignature ? true : false;
                            });
                            
                            if (mBackupConfig.IsCbsUi == true)
                                mBootTargetPage.mFlashingTextBinding.FlashingText = AppStrings.Page2_tbTitle; // We Changed Subtitle in target page during brcoff
                        }
                        else
                        {
                            // For a VHD device, the restore flag decides between the full-system
                            // scheduler and the VHD restore page; Back is disabled on restore.
                            if (mDevice.IsVhdDevice && !ArgsIsRestoreProcess)
                            {
                                DisplayUiPage(UiPage.FullSystemSchedulerPage);
                            }
                            else if (mDevice.IsVhdDevice && ArgsIsRestoreProcess)
                            {
                                btnBack.IsEnabled = false;
                                DisplayUiPage(UiPage.VhdRestorePage);
                            }
                            else if (mBackupJobListPage != null && mBackupJobListPage.mLaunchBackup &&
                                     mJobs.mCurrentJob.IsVhdSystemBackup)
                            {
                                // A launched VHD system backup returns to the VHD manager.
                                DisplayUiPage(UiPage.VhdManagerPage);
                            }
                            else
                            {
                                // A backup launched from the job list returns there; a restore
                                // returns to the boot target.
                                if (mBackupJobListPage != null && mBackupJobListPage.mLaunchBackup)
                                {
                                    DisplayUiPage(UiPage.BackupJobListPage);
                                }
                                else
                                {
                                    if (ArgsIsRestoreProcess)
                                    {
                                        DisplayUiPage(UiPage.BootTargetPage);
                                    }
                                    else
                                    {
                                        // A new non-restore job retraces the scheduler when
                                        // scheduling was requested outside the Survival
                                        // configuration, then launch options, then the nearest
                                        // page the site license allows. A license allowing neither
                                        // options nor target falls back to the system-or-VHD page.
                                        if (!mBackupConfig.ConfigSurvivalSoftware && mLaunchOptionsPage != null &&
                                            mLaunchOptionsPage.chkCreateSchedule.IsChecked == true)
                                        {
                                            DisplayUiPage(UiPage.SchedulerPage);
                                        }
                                        else
                                        {
                                            if (!SiteLicenseConfig.Instance.SiteLicenseEnabled)
                                            {
                                                DisplayUiPage(UiPage.LaunchOptionsPage);
                                            }
                                            else
                                            {
                                                if (SiteLicenseConfig.Instance.AllowOptionsDuringInstall)
                                                {
                                                    DisplayUiPage(UiPage.LaunchOptionsPage);
                                                }
                                                else if (SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                                                {
                                                    DisplayUiPage(UiPage.BootTargetPage);
                                                }
                                                else
                                                {
                                                    DisplayUiPage(UiPage.SystemOrVhdPage);
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        if (TabItem3Destination.IsSelected)
                        {
                            // Leaving the destination tab stops the autoplay-closing thread first.
                            CloseAutoPlay.StopClosePopupThread();

                            if (CtrlBackupJobList.mEdit)
                            {
                                DisplayUiPage(UiPage.LaunchOptionsPage);
                            }
                            else
                            {
                                // When started to create a flash drive right away, Back from the
                                // target closes the application.
                                if (ArgsIsCreateFlashDriveNow)
                                {
                                    CloseApp();
                                }
                                else
                                {
                                    // If the source device was not found and the current drive is
                                    // not the source, the boot target page switches to showing
                                    // source devices instead of leaving the tab.
                                    if (!mBootTargetPage.mIsCurrentDriveSource && devices.mSourceNotFound)
                                    {
                                        mBootTargetPage.ConfigureDeviceScreen(DeviceListDisplay.ShowSourceDevice);
                                    }
                                    else
                                    {
                                        // Started in the job editor: a launched backup removes
                                        // unused jobs (only when a device is set) and returns to
                                        // the list. Otherwise, a VHD-capable Executive
                                        // configuration goes to system-or-VHD, edit mode or
                                        // Survival goes to the job list, and anything else goes to
                                        // install.
                                        if (ArgsIsLoadJobEditor)
                                        {
                                            if (mBackupJobListPage.mLaunchBackup)
                                            {
                                                // Remove tentative hard drive only job 
                                                if (mDevice != null)
                                                    BackupJobRepository.Inst.RemoveUnusedJobs();
                                                DisplayUiPage(UiPage.BackupJobListPage);
                                            }
                                            else if (mBackupConfig.ConfigExecutiveSoftware && mBackupConfig.ConfigVhdAccess)
                                            {
                                                DisplayUiPage(UiPage.SystemOrVhdPage);
                                            }
                                            else if (CtrlBackupJobList.mEdit || mBackupConfig.ConfigSurvivalSoftware)
                                            {
                                                DisplayUiPage(UiPage.BackupJobListPage);
                                            }
                                            else
                                            {
                                                DisplayUiPage(UiPage.InstallPage);
                                            }
                                        }
                                        else if (mBackupConfig.ConfigExecutiveSoftware && mBackupConfig.ConfigVhdAccess && SiteLicenseConfig.Instance.AllowVhdsDuringInstall)
                                        {
                                            // Pre-selects the hard-drive option before the
                                            // system-or-VHD page is shown.
                                            mSystemOrVhdPage.radioHdd.IsChecked = true;
                                            DisplayUiPage(UiPage.SystemOrVhdPage);
                                        }
                                        else
                                        {
                                            DisplayUiPage(UiPage.InstallPage);
                                        }
                                    }
                                }

                            }

                            // Runs after whichever branch above was taken, with the values shown.
                            ChangeAOSTabConfiguration(2, 1, false);
                        }
                        else
                        {
                            if (TabItemVhdManager.IsSelected)
                            {
                                // The VHD manager goes back to the job list when a backup was
                                // launched from it or editing is on. A null job list page sends it
                                // to system-or-VHD.
                                if (mBackupJobListPage != null && (mBackupJobListPage.mLaunchBackup || CtrlBackupJobList.mEdit))
                                {
                                    DisplayUiPage(UiPage.BackupJobListPage);
                                }
                                else
                                {
                                    DisplayUiPage(UiPage.SystemOrVhdPage);
                                }
                            }
                            else if (TabItemSystemOrVhd.IsSelected)
                            {
                                // The system-or-VHD page goes back to install.
                                DisplayUiPage(UiPage.InstallPage);
                            }
                            else
                            {
                                if (TabItemInstallBackup.IsSelected)
                                {
                                    // The install-backup page handles its own Back.
                                    mInstallBackupPage.InstallBackupBackHandler();
                                }
                                else if (TabSysDataBackup.IsSelected)
                                {
                                    // The system/data page goes back to the scheduler when
                                    // scheduling was requested, and otherwise to launch options or
                                    // the nearest allowed page. A site license allowing neither
                                    // options nor target matches no branch here, so no page is
                                    // chosen.
                                    if (mLaunchOptionsPage?.chkCreateSchedule.IsChecked == true)
                                    {
                                        DisplayUiPage(UiPage.SchedulerPage);
                                        return;
                                    }

                                    if (SiteLicenseConfig.Instance.SiteLicenseEnabled)
                                    {
                                        if (SiteLicenseConfig.Instance.AllowOptionsDuringInstall)
                                        {
                                            DisplayUiPage(UiPage.LaunchOptionsPage);
                                        }
                                        else if (SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                                        {
                                            DisplayUiPage(UiPage.BootTargetPage);
                                        }
                                    }
                                    else
                                    {
                                        DisplayUiPage(UiPage.LaunchOptionsPage);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
