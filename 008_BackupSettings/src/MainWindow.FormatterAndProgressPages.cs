/*
 * Moves the backup wizard onto its formatter page and, later, onto its progress page, filling each
 * page from the selected source and target devices. The formatter step works out whether the
 * source, target or exclusion state changed since the last visit; if so it resets the page and
 * sends one DefaultPartitions request over the service pipe, made of slash-prefixed switches. If
 * nothing changed, it only re-shows the page. The progress step runs on the UI dispatcher: it
 * resets every indicator, hides earlier tabs and hooks the progress pipe. Both steps share
 * mDevice, mCurrentDevice, mCurrentSourceDevice and the mReduceTransferPage flags, so the
 * formatter step must run before the progress step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// The main entry window for app.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region AppOperationsPages
        /// <summary>
        /// Shows the formatter tab, or jumps past it, and starts the partition request when needed;
        /// all exceptions are logged and swallowed, so a failure leaves the wizard on its current
        /// tab.
        /// </summary>
        private void DisplayFormatterPage()
        {
            try
            {
                //Instantiate page but don't display since next page won't start until DestinationDevice is selected
                if (mFormatterPage == null)
                {
                    // The control is built once and placed in row 1 of Tab5Grid; later calls reuse
                    // it and keep its state until ResetFormatterPage runs.
                    mFormatterPage = new CtrlFormatter();
                    Grid.SetRow(mFormatterPage, 1);
                    this.Tab5Grid.Children.Add(mFormatterPage);
                    mAppLog.LogText("DisplayFormatterPage: mFormatterPage initialized");
                }
                // With no job loaded, the target is whatever is highlighted on the boot-target
                // list; a non-device selection or no selection leaves mDevice null.
                if(mJobs.mCurrentJobGuid == Guid.Empty)
                {
                    mDevice = this.mBootTargetPage.listView1.SelectedItem as Model.Devices;
                }
                // With no target yet, the target is taken from the loaded job's signature, and the
                // job's source and target pair is flushed to the device selection.
                if(mDevice == null)
                {
                    mDevice = devices.mDeviceSigLookup[mJobs.mCurrentJob.TargetSignature];
                    devices.FlushSelectionDevice(mJobs.mCurrentJob.SourceSignature, mJobs.mCurrentJob.TargetSignature);
                }
                // Binds the target image on the formatter page to the chosen device object.
                mFormatterPage.imgTab5TrgImage.DataContext = mDevice;

                MainWindowBindingSettings.Instance.IsDoneButton = 0; // Not last page yet
                btnNext.Visibility = Visibility.Visible; // Enable the bottom next button >
                btnBack.Visibility = Visibility.Visible; // Enable the bottom back button <
                // Rebuilds the layout when the target or source signature differs from the last
                // run, when an undersized target had its exclusions changed while the
                // reduce-transfer tab is showing, or when the DataVault status flipped; otherwise
                // the existing layout is reused.
                if (
                    mCurrentDevice != mDevice.DeviceSignature
                    || mCurrentSourceDevice != devices.mSourceDevicePtr.DeviceSignature
                    || (mFormatterPage.mIsTargetDevTooSmall && mReduceTransferPage != null && mReduceTransferPage.mSelectedTotalChanged
                        && TabItem2ReduceTransfer.IsSelected)
                    || (mSysDataBackupPage != null && mSysDataBackupPage.mDataVaultStatusChanged)
                    )
                {
                    // Remove bars calculations here to avoid misunderstanding with the scenario where the source disk is reselected in a whole, and the recalculated partitions scenario about DataVault
                    // Because the calculation of the partition affects, RemoveSplitterBars needs to be called.
                    CtrlFormatter.mInstance.RemoveSplitterBars();

                    // Clears the DataVault flag so that the same change does not trigger a second
                    // rebuild on the next visit.
                    if (mSysDataBackupPage != null)
                    {
                        mSysDataBackupPage.mDataVaultStatusChanged = false;
                    }
                    // Tree selections are reset only when the target itself changed, not when only
                    // the source or the exclusions did.
                    if (mReduceTransferPage != null && mCurrentDevice != mDevice.DeviceSignature) // Only do this if we are going to run prepare formatter (skip if just adjusting to same target)
                    {
                        mReduceTransferPage.ResetTreeSelections();
                        mAppLog.LogText("DisplayFormatterPage: Browser tree selection reset -> mCurrentDevice=" + mCurrentDevice + " mDevice.DeviceSignature=" + mDevice.DeviceSignature);
                    }
                    CtrlFormatter.mIsSourceDiskReady = false; // So we know when we have all the messages back we are waiting for
                    // Storing both signatures here makes a later call with the same pair take the
                    // reuse branch, unless an exclusion or DataVault change forces a rebuild.
                    mCurrentDevice = mDevice.DeviceSignature;
                    mCurrentSourceDevice = devices.mSourceDevicePtr.DeviceSignature;
                    // Unlike the earlier flush, this one also passes the target's auto-launch
                    // setting.
                    devices.FlushSelectionDevice(devices.mSourceDevicePtr.DeviceSignature, mDevice.DeviceSignature, mDevice.DeviceAutoLaunch);

                    // Clears the page before the model, capacity and interface boxes for target
                    // and source are filled again.
                    mFormatterPage.ResetFormatterPage();
                    mFormatterPage.tbTrgModel.Text = mDevice.DeviceModel;
                    mFormatterPage.tbTrgCapacity.Text = mDevice.DeviceCapacityStr;
                    mFormatterPage.tbTrgInterface.Text = mDevice.DeviceInterface;
                    mFormatterPage.tbSrcModel.Text = devices.mSourceDevicePtr.DeviceModel;
                    mFormatterPage.tbSrcCapacity.Text = devices.mSourceDevicePtr.DeviceCapacityStr;
                    mFormatterPage.tbSrcInterface.Text = devices.mSourceDevicePtr.DeviceInterface;

						// Scheduled backups get the same information from the XML backup job file
						if (ArgsIsScheduledBackup && !mJobs.mCurrentJob.IsVhdSystemBackup && mJobs.mCurrentJob.LastBackupDate != string.Empty)
						{
                        // Returning here skips the pipe request and also skips selecting the
                        // formatter tab; the partition layout comes from the stored job.
                        mFormatterPage.SetPartitionDisplay(); //Skip DefaultPartitions since we have already calculated formatting change: b/c of two interface addition.
                        return;
						}

						// The request is built up as one string of switches and sent once, after
						// all the optional parts are appended.
						PipeServer.MessageStruct pipeRequest = new PipeServer.MessageStruct();
						pipeRequest.id = PipeServer.MessageFlag.DefaultPartitions;

						// Get all the info we need to know to create a backup job file for future scheduled backups
						pipeRequest.message = "/GUID " + mJobs.mCurrentJobGuid.ToString() + " ";
						// For a VHD source, the path of the VHD selected on the restore page is
						// quoted, and /VHDRESTORE is appended right after it.
						if (devices.mSourceDevicePtr.IsVhdDevice && (mVhdRestorePage != null))
						{
							pipeRequest.message += "/VHDPATH \"" + (mVhdRestorePage.lvVhdView.SelectedItem as Model.Vhds).VhdPath + "\"";
							if (mVhdRestorePage != null) pipeRequest.message += "/VHDRESTORE ";
						}

                        // Verify mSelectedTotal and mVhdExclusions validity
                        ulong mSelectedTotal = 0;
                        int mVhdExclusionCnt = 0;
                        // These reads only log the totals; a failure here is logged and the
                        // switches below read the same totals again.
                        try
                        {
                            mSelectedTotal = Shared.ScanningForDataExclusion.Inst.mSelectedTotal;
                            mVhdExclusionCnt = Shared.ScanningForDataExclusion.Inst.mVhdExclusions.Count;
                            mAppLog.LogText("DisplayFormatterPage: mSelectedTotal=" + mSelectedTotal);
                            mAppLog.LogText("DisplayFormatterPage: mVhdExclusions.Count=" + mVhdExclusionCnt);
                        }
                        catch (Exception ex)
                        {
                            mAppLog.LogError("DisplayFormatterPage: Scanning totals exception error=" + ex.Message);
                        }

						// Exclusion switches are written only if files were deselected or VHD
						// exclusions exist; in that case the list always ends with /X-EXC, even if
						// no drive adds an entry.
						if (Shared.ScanningForDataExclusion.Inst.mSelectedTotal != 0
                            || Shared.ScanningForDataExclusion.Inst.mVhdExclusions.Count != 0)
						{							
                            // Example: C: has a bucket of 10,000,000 bytes, is the Windows drive,
                            // has a library bucket of 2,000,000 bytes and temp removal is checked
                            // with 500,000 bytes, so "/EXC C:\ 12500000 " is appended.
                            foreach (char driveLetter in devices.mSourceDevicePtr.GetDriveLetters())
							{
								ulong driveLetterTotal = 0;
								if (Shared.ScanningForDataExclusion.Inst.mSelectedTotal != 0)
								{
									// When files are deselected but a drive has no bucket of its
									// own, the continue skips that drive entirely, so any VHD
									// exclusion for it is not added either.
									if(Shared.ScanningForDataExclusion.Inst.mFolderBuckets.Contains(driveLetter + ":\\"))
									{
										driveLetterTotal = (Shared.ScanningForDataExclusion.Inst.mFolderBuckets[driveLetter + ":\\"]
											as Shared.ScanningForDataExclusion.DictFolderBucket).SizeSelected;
										mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter + ": exclusion=").PadRight(60) + driveLetterTotal.ToString("#,#").PadLeft(18));
										// Library, temp-folder and recycle-bin sizes are counted
										// only against the drive whose letter matches the first
										// character of the Windows folder path.
										if (driveLetter == BackupUtilities.Shared.GetSpecialFolderPath.GetWindowsFolder()[0])
										{
											ulong library_total = (Shared.ScanningForDataExclusion.Inst.mFolderBuckets[Shared.ScanningForDataExclusion.Inst.LIBRARY_ICON + "\\"] as
										Shared.ScanningForDataExclusion.DictFolderBucket).SizeSelected;
											driveLetterTotal += library_total;
											mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter + ": library exclusion=").PadRight(60) + library_total.ToString("#,#").PadLeft(18));
											if (mReduceTransferPage.chkRemoveTemp.IsChecked == true)
											{
												ulong remote_total = Shared.ScanningForDataExclusion.Inst.mTempFolderTotal;
												driveLetterTotal += remote_total;
												mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter + ": temp folder exclusion=").PadRight(60) + remote_total.ToString("#,#").PadLeft(18));
											}
											if (mReduceTransferPage.chkEmptyRecycleBin.IsChecked == true)
											{
												ulong recycle_total = Shared.ScanningForDataExclusion.Inst.mRecycleBinTotal;
												driveLetterTotal += recycle_total;
												mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter + ": recycle bin exclusion=").PadRight(60) + recycle_total.ToString("#,#").PadLeft(18));
											}
										}
									}
									else
									{
										mAppLog.LogText("DisplayFormatterPage: Drive " + driveLetter + ": Skipped");
										continue;
									}
								}
								// VHD exclusions are keyed by drive letter and added on top of the
								// folder total, or on their own when no files were deselected.
								if (Shared.ScanningForDataExclusion.Inst.mVhdExclusions.Count != 0 &&
									Shared.ScanningForDataExclusion.Inst.mVhdExclusions.Contains(driveLetter))
								{
									ulong vhd_exclusion = (ulong)Shared.ScanningForDataExclusion.Inst.mVhdExclusions[driveLetter];
									driveLetterTotal += vhd_exclusion;
									mAppLog.LogText(("DisplayFormatterPage: Drive " + driveLetter + ": VHD exclusion(s)=").PadRight(60) + vhd_exclusion.ToString("#,#").PadLeft(18));
								}
								// A drive whose total comes to zero gets no /EXC entry.
								if (driveLetterTotal != 0)
								{
									pipeRequest.message += "/EXC " + driveLetter + ":\\ " + driveLetterTotal.ToString() + " ";
								}
							}
							pipeRequest.message += "/X-EXC ";
						}
						// The leading spaces on this switch and on the ones below keep them apart
						// from the preceding text, which may not end in a space.
						if (mBackupConfig.ConfigExcludeMaintParts)
						{
							pipeRequest.message += " /TRAILING";
						}
						// For a VHD target, the capacity is sent as a hexadecimal number.
						if (mDevice.IsVhdDevice)
						{
							if (Shared.ScanningForDataExclusion.Inst.mSelectedTotal > 0)
							{
								// Add 2MB for optimize vhd in backup job to require target vhd to be larger than cluster tip vhd
								mDevice.DeviceCapacity += 2 * 1024 * 1024;
							}
							// Example: with files deselected, a 4 GiB target (0x100000000) grows
							// by 2,097,152 bytes and is sent as "/VHD 100200000"; the addition is
							// written to the device object itself.
							pipeRequest.message += " /VHD " + mDevice.DeviceCapacity.ToString("X");
						}
						// /EXTRA asks for an extra data drive only in the executive edition, for a
						// non-VHD system job, and when the create-data-drive toggle is on.
						if (mBackupConfig.ConfigExecutiveSoftware == true 
							&& mJobs.mCurrentJob.IsVhdSystemBackup == false
							&& mSysDataBackupPage != null && mSysDataBackupPage.toggleCreateDataDrive.IsChecked == true)
						{
							pipeRequest.message += " /EXTRA";
						}
						// The reply is handled elsewhere, so navigation stays disabled and the
						// wait cursor stays on until that handler clears them.
						mServicePipe.SendMessage(pipeRequest);
						mAppLog.LogText("DisplayFormatterPage: SendMessage=DefaultPartitions");
                        mAppLog.LogText("DisplayFormatterPage: DefaultPartitions Message=" + pipeRequest.message);
                        btnNext.IsEnabled = false;
                        btnBack.IsEnabled = false;
                        // The request is sized from the current exclusions, so any earlier
                        // too-small verdict is cleared until the service reports again.
                        mFormatterPage.mIsTargetDevTooSmall = false;
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    }
                else
                {
                    // No rebuild is needed, so the partition grid from the previous run is shown
                    // again as it is.
                    mFormatterPage.grdTab5TrgParts.Visibility = Visibility.Visible;
                    if (mFormatterPage.mIsTargetDevTooSmall && mReduceTransferPage != null && mReduceTransferPage.mSelectedTotalChanged)
                    {
                        // Next stays disabled while the selected total is still below the
                        // exclusion total, so the undersized target must first be given more room.
                        if (Shared.ScanningForDataExclusion.Inst.mSelectedTotal < Shared.ScanningForDataExclusion.Inst.mExclusionTotal)
                        {
                            btnNext.IsEnabled = false;
                        }
                        (System.Windows.Application.Current.MainWindow as BackupSettings.MainWindow).mReduceTransferPage.Init();
                        // Returns so that the user stays on the reduce-transfer page after it is
                        // re-initialised.
                        return;
                    }
                }

        
                // Both branches reach this point unless they returned early, including right after
                // a request has been sent.
                if (mReduceTransferPage != null && mReduceTransferPage.mSelectedTotalChanged)
                {
                    mFormatterPage.mIsTargetDevTooSmall = false;
                }

                // The formatter tab is selected here even if the method then jumps on to the
                // encryption page.
                TabItem5Formatter.IsSelected = true;

                ChangeAOSTabConfiguration(2, 3, false);

                // Prepare for screen display
                if (mBackupConfig.ConfigExecutiveSoftware)
                {
                    // The null-conditional tests fail when the job or page is missing, because
                    // null does not equal false; only a loaded non-VHD job with drive editing off
                    // skips ahead.
                    if (mJobs.mCurrentJob?.IsVhdSystemBackup == false && mSysDataBackupPage?.toggleEditDriveConfig.IsChecked == false)
                    {
                        // Go straight on if there is no reallocated capacity
                        if (mReduceTransferPage?.mSelectedTotalChanged == false)
                        {
                            DisplayUiPage(UiPage.EncryptionPage);
                            return;
                        }
                    }
                }
                // Sets the flashing title and the help text only when the formatter page stays on
                // screen.
                CtrlFormatter.mInstance.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page4_tbTitle;
                GetHelpMessage(MainWindow.HelpStatePages.FormatConfigPage);
            }
            catch (Exception e)
            {
                // Only the message is logged; the wizard does not move and keeps the buttons as
                // they were last set.
                mAppLog.LogError("DisplayFormatterPage: Exception error=" + e.Message);
            }
        } // End of DisplayFormatterPage

        /// <summary>
        /// Prepares and shows the transfer progress tab; everything runs inside one dispatcher
        /// call, so it is safe to call from a non-UI thread.
        /// </summary>
        private void DisplayBackupInProgressPage()
        {
            try
            {
                // Resets the full-backup value before the capacity figures are worked out again on
                // the background thread below.
                mFullBackup = 0;

                // Invoke is synchronous: the caller waits until the UI thread reaches idle
                // priority and has run the whole delegate.
                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Threading.ThreadStart(delegate
                {
                    btnBack.Visibility = Visibility.Hidden;

                    // Decide whether the start button should be displayed depends on when the page is called
                    if (mBackupConfig.ConfigCloningSoftware) // Clone mode
                    {
                        btnNext.IsEnabled = true;
                        // In clone mode Next is enabled but hidden, so there is no start or done
                        // button; other modes show it as the last-page button.
                        btnNext.Visibility = Visibility.Hidden;
                    }
                    else // Backup or Restore Mode
                    {
                        btnNext.IsEnabled = true;
                        btnNext.Visibility = Visibility.Visible;
                        MainWindowBindingSettings.Instance.IsDoneButton = 2; // Last page
                    }

                    TabItem6Backup.IsSelected = true;
                    //Instantiate page on first use
                    if (mBackupInProgressPage == null)
                    {
                        // Built on first use, in the same way as the formatter page; later visits
                        // only reset the file total.
                        mBackupInProgressPage = new CtrlBackupInProgress();
                        Grid.SetRow(mBackupInProgressPage, 1);
                        this.Tab6Grid.Children.Add(mBackupInProgressPage);
                        mAppLog.LogText("DisplayBackupInProgressPage: mBackupInProgressPage initialized");
                    }
                    // Reset controls back to a default state
                    else
                    {
                        // Resets the file total to the largest 64-bit value, which the progress
                        // control starts from until a real total arrives.
                        mBackupInProgressPage.mFileTotal = 0xFFFFFFFFFFFFFFFF;
                    }

                    mBackupInProgressPage.tbTab6DeviceCapacity.Visibility = Visibility.Visible;
                    mBackupInProgressPage.tbTab6DeviceCapacityCap.Visibility = Visibility.Visible;
                    mBackupInProgressPage.tbTab6DeviceInterface.Visibility = Visibility.Visible;

                    // When the formatter step was skipped, the target is looked up from the job; a
                    // missing signature leaves mDevice null and the generic label is shown.
                    if (mDevice == null)
                    {
                        if (devices.mAllDeviceSigLookup.ContainsKey(mJobs.mCurrentJob.TargetSignature))
                        {
                            mDevice = devices.mAllDeviceSigLookup[mJobs.mCurrentJob.TargetSignature];
                        }
                    }

                    // A VHD path from the command line takes priority: its file name and size on
                    // disk are shown, and no interface is shown.
                    if (ArgsVhdPath != string.Empty)
                    {
                        mBackupInProgressPage.tbTab6DeviceInterface.Text = string.Empty;
                        mBackupInProgressPage.tbTab6DeviceModel.Text = System.IO.Path.GetFileName(ArgsVhdPath);
                        mBackupInProgressPage.tbTab6DeviceCapacity.Text = BackupUtilities.ExtensionMethods.ToFileSize(
                            (ulong)new System.IO.FileInfo(ArgsVhdPath).Length);
                    }
                    else if (mDevice != null)
                    {
                        // Show the VHD file name when a VHD is active
                        mBackupInProgressPage.tbTab6DeviceModel.Text = mVhdActive ? System.IO.Path.GetFileName(CtrlVhdManager.mVhdPath) : mDevice.DeviceModel;
                        mBackupInProgressPage.tbTab6DeviceCapacity.Text = mDevice.DeviceCapacityStr;
                        // An interface of "VHD" is shown as blank rather than as text.
                        mBackupInProgressPage.tbTab6DeviceInterface.Text = mDevice.DeviceInterface == "VHD" ? string.Empty : mDevice.DeviceInterface;
                    }
                    else
                    {
                        // With no known device, a product-name label is shown and the capacity and
                        // interface fields are hidden.
                        mBackupInProgressPage.tbTab6DeviceModel.Text = Logging.GetProductString + " " + BackupSettings.Resources.AppStrings.App_BackupDevice;
                        mBackupInProgressPage.tbTab6DeviceCapacity.Visibility = Visibility.Hidden;
                        mBackupInProgressPage.tbTab6DeviceCapacityCap.Visibility = Visibility.Hidden;
                        mBackupInProgressPage.tbTab6DeviceInterface.Visibility = Visibility.Hidden;
                    }
                    // A null device is bound as well, which clears the image binding.
                    mBackupInProgressPage.imgProgressTarget.DataContext = mDevice;

                    // Tab6Backup, Set all of the title strings
                    if (mBackupConfig.IsBackupDriveBooted)
                    {
                        // The title depends first on whether the app booted from the backup drive,
                        // then on clone mode, and otherwise defaults to backup.
                        mBackupInProgressPage.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTitleRestore;
                    }
                    else if (mBackupConfig.ConfigCloningSoftware)
                    {
                        mBackupInProgressPage.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTitleTransfer;
                    }
                    else
                    {
                        mBackupInProgressPage.mFlashingTextBinding.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTitleBackup;
                    }
                    mBackupInProgressPage.mFlashingTextProgress.FlashingText = BackupSettings.Resources.AppStrings.Page5_tbTransferData;
                    // Sub-text indicators
                    mBackupInProgressPage.tbTab6FileNames.Text = "";
                    mBackupInProgressPage.pbTab6TransferProgress.Value = 0;
                    TaskbarItemInfo.ProgressValue = 0;
                    mBackupInProgressPage.tbTab6TotalPercent.Text = "0%";
                    mBackupInProgressPage.tbTab6FileCurrent.Text = "0";
                    mBackupInProgressPage.tbTab6ByteCurrent.Text = "0";
                    mBackupInProgressPage.tbTab6FileTotal.Text = BackupSettings.Resources.AppStrings.Page5_tbCalculating;
                    mBackupInProgressPage.tbTab6ByteTotal.Text = BackupSettings.Resources.AppStrings.Page5_tbCalculating;

                    // Empty out recycle bin if option is checked
                    if (mBackupConfig.ConfigExecutiveSoftware && mReduceTransferPage != null)
                    {
                        if (mReduceTransferPage.chkEmptyRecycleBin.IsChecked == true)
                        {
                            try
                            {
                                // A failure to stop the timer is only logged, so the recycle bin
                                // is still emptied.
                                mReduceTransferPage.mTrashCanTimer.Stop();
                            }
                            catch (Exception e)
                            {
                                mAppLog.LogError("DisplayBackupInProgressPage: Stop recycle bin exception error=" + e.Message);
                            }
                            mReduceTransferPage.EmptyTrashCan();
                        }
                    }

                    // Both calls lock the tab layout for the transfer; they run in this order,
                    // with target index 5 each time.
                    ChangeAOSTabConfiguration(4, 5, false);
                    ChangeAOSTabConfiguration(3, 5, false);

                    // Prepare for screen display
                    GetHelpMessage(MainWindow.HelpStatePages.TransferInProgress);

                    // Collapsing the setup tabs stops the user from going back to them while the
                    // transfer runs.
                    TabItem1Install.Visibility = Visibility.Collapsed;
                    TabItem3Destination.Visibility = Visibility.Collapsed;
                    TabItem4Confirm.Visibility = Visibility.Collapsed;
                    TabItem5Formatter.Visibility = Visibility.Collapsed;

                    // The flag is cleared as the handler is added, so repeated visits do not
                    // attach ProgressMessageReceived more than once.
                    if (reenter)
                    {
                        reenter = false;
                        mProgressPipe.MessageFromServer += new BackupUtilities.PipeClient.MessageReceivedFromServer(mBackupInProgressPage.ProgressMessageReceived);
                    }

                    // DefaultPartitions does not send showbackupinprogresspage for calculating.
                    new System.Threading.Thread(new System.Threading.ThreadStart(delegate
                    {
                        // Runs on a new thread so that working out the capacity does not block the
                        // dispatcher call that is still in progress.
                        mBackupInProgressPage.SetFullBackupCapacityInfo();
                    })).Start();
                }));
            }
            catch (Exception e)
            {
                // Catches only errors thrown while dispatching; exceptions on the background
                // thread are not caught here.
                mAppLog.LogError("DisplayBackupInProgressPage: Exception error=" + e.Message);
            }
         }
        #endregion AppOperationsPages
	}
}
