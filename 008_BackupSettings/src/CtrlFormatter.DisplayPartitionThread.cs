using BackupUtilities;

namespace BackupSettings
{
    /// <summary>
    /// A formatter wizard where you select the desired Model Control Program
    /// </summary>
    public partial class CtrlFormatter : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// This code runs as a thread in the background in parallel with the main code
        /// </summary>
        private class DisplayPartitionThread
        {
            /// <summary>
            /// Taken once when this object is built, so CtrlBootTarget.mMainWin must already be set
            /// by then.
            /// </summary>
            private MainWindow mMw = BackupSettings.CtrlBootTarget.mMainWin;
            /// <summary>
            /// Reads the static mInstance at construction; a CtrlFormatter must exist before this
            /// object is created, or every later use of mCf fails.
            /// </summary>
            private CtrlFormatter mCf = BackupSettings.CtrlFormatter.mInstance;

            /// <summary>
            /// Code runs in a safe thread
            /// </summary>
            /// <param name="stateInfo">not used</param>
            public void DisplayTargetPartitions(object stateInfo)
            {
                try
                {
                    // Invoke runs this delegate on the UI thread at Background priority and blocks
                    // this worker until it returns. UI controls may only be touched from inside
                    // it.
                    mCf.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate(object c)
                    {
                        // Calls the checkbox handler directly to apply the default partition view,
                        // so that handler must accept a null sender and null args.
                        mCf.chkTab5DefaultParts_Checked(null, null);
                        mCf.FormatterSubCaption.Visibility = System.Windows.Visibility.Visible;
                        // Clears any cursor override before the page can change.
                        System.Windows.Input.Mouse.OverrideCursor = null;
                        // If the target device is abnormally small show a warning
                        if (((mCf.mIsTargetDevTooSmall) && (CtrlFormatter.mInstance.mBailRequired > 1)))
                        {
                            // Sends the user back to target selection and skips the exclusion
                            // checks and all page routing below.
                            CtrlFormatter.mMainWin.DisplayUiPage(UiPage.BootTargetPage);
                            return;
                        }
                        #region require data exclusion
                        // If scheduled backup we should never get here, if we do fall thru and exit with success
                        if ((!MainWindow.ArgsIsScheduledBackup))
                        {
                            // && binds tighter than ||, so OptionMinimalBootDevice alone enters
                            // this branch even when the target fits. A too-small target enters
                            // only when no data is selected for exclusion (mSelectedTotal == 0).
                            if ((mCf.mIsTargetDevTooSmall && BackupSettings.Shared.ScanningForDataExclusion.Inst.mSelectedTotal == 0
                           || BackupUtilities.SiteLicenseConfig.Instance.OptionMinimalBootDevice))   // To avoid restore problem  
                            {
                                MainWindow.mAppLog.LogText("DisplayTargetPartitions: Target device is too small -> launching DisplayExclusionWarningAndAdorner");
                                // Normally this routine is only called when AllowExtraDriveDuringInstall is false, BUT
                                // MinimalBootDevice is checked as well; we want this method to work for first install AND restore
                                if (CtrlFormatter.mInstance.DisplayExclusionWarningAndAdorner(!BackupUtilities.SiteLicenseConfig.Instance.OptionMinimalBootDevice || MainWindow.ArgsIsRestoreProcess))
                                {
                                    // The adorner was cancelled or timed out so Next_ClickHandler() proceeds
                                    MainWindow.mReduceTrnsActive = true;
                                    // Cleared so a cancel from an earlier pass does not carry
                                    // over.
                                    MainWindow.mReduceTrnsCancelled = false;
                                }
                                else
                                {
                                    // The user manually cancelled the adorner popup so reset the transformed config back to default
                                    MainWindow.mReduceTrnsCancelled = true;
                                }

                                // Continue to next page unless extra drives are allowed during install
                                if ((!BackupUtilities.SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall))
                                {
                                    CtrlFormatter.mMainWin.Next_ClickHandler(null, null);
                                }
                                
                                // Returns before the back and next buttons are re-enabled and
                                // before the page routing below.
                                return;
                            }

                            MainWindow.mAppLog.LogText("DisplayTargetPartitions: Target device fits");
                            try
                            {
                                // Removes the excluded data list file only when nothing is
                                // selected for exclusion. A failed delete is only logged, and the
                                // wizard goes on.
                                if ((BackupSettings.Shared.ScanningForDataExclusion.Inst.mSelectedTotal == 0 &&
                                    Alphaleonis.Win32.Filesystem.File.Exists(Logging.GetExcludedDataListPath())))
                                {
                                    Alphaleonis.Win32.Filesystem.File.Delete( Logging.GetExcludedDataListPath());
                                }
                            }
                            catch ( System.Exception ex )
                            {
                                MainWindow.mAppLog.LogText("DisplayTargetPartitions: Exception error removing excluded data list=" + ex.Message);
                            }
                            CtrlFormatter.mMainWin.btnBack.IsEnabled = true;
                            CtrlFormatter.mMainWin.btnNext.IsEnabled = true;
                        }
                        #endregion
                        if (!CtrlFormatter.mBackupConfig.ConfigCloningSoftware)
                        {
                            // Queued at SystemIdle, so it runs after pending UI work such as
                            // layout and rendering of the partitions. The Invoke above returns
                            // without waiting for it.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (System.Threading.ThreadStart)delegate ()
                            {
                                // During a restore this page never moves on by itself.
                                if (MainWindow.ArgsIsRestoreProcess)
                                    return;

								// A scheduled full system backup is routed straight on, without
								// checking the drive configuration toggle.
								if (MainWindow.ArgsIsScheduledBackup && MainWindow.ArgsIsFullSysBackup)
								{
									if (OSVersionInfo.IsProVersion && CtrlFormatter.mBackupConfig.IsBitLockerOnSchedule && !MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
									{
										CtrlFormatter.mMainWin.DisplayUiPage(UiPage.EncryptionPage);
									}
									else
									{
										CtrlFormatter.mMainWin.DisplayUiPage(UiPage.ConfirmPage);
									}
									return;
								}
								// if we are in the middle of editing the data drive configuration we stay on this page
								if (CtrlFormatter.mMainWin.mSysDataBackupPage != null)
								{
									// A null (indeterminate) toggle counts as unchecked.
									if ((CtrlFormatter.mMainWin.mSysDataBackupPage.toggleEditDriveConfig.IsChecked.GetValueOrDefault()))
									{
										MainWindow.mAppLog.LogText("DisplayTargetPartitions: User chose to edit the drive configuration");
										return;
									}
								}
								// This section skips encryption for non-Pro
								if (OSVersionInfo.IsProVersion && !CtrlFormatter.mBackupConfig.BitLockerNotSupported 
									&& !MainWindow.mVhdActive && CtrlFormatter.mBackupConfig.ConfigExecutiveSoftware)
								{
									// Any one of the three site license settings is enough to show
									// the encryption page. After mIsSiteInfoEncryptionSet is true,
									// this falls through to confirmation.
									if ((BackupUtilities.SiteLicenseConfig.Instance.AllowBitLocker) ||
										(BackupUtilities.SiteLicenseConfig.Instance.BitLockerAutoGenerate) ||
										(BackupUtilities.SiteLicenseConfig.Instance.EncryptedPassword.Length > 0))
									{
										// When live finish setting up the encryption password
										if (!CtrlFormatter.mIsSiteInfoEncryptionSet)
										{
											CtrlFormatter.mMainWin.DisplayUiPage(UiPage.EncryptionPage);
											return;
										}
									}
								}
                                CtrlFormatter.mMainWin.DisplayUiPage(UiPage.ConfirmPage);
                            }
                            );
                        }
                        return;
                    }), null);
                // Logged once the synchronous part has finished; the idle-priority routing may
                // still be pending.
                MainWindow.mAppLog.LogText("DisplayTargetPartitions: Exit");
                }
                catch ( System.Exception ex )
                {
                    MainWindow.mAppLog.LogError("DisplayTargetPartitions - Exception Error=" + ex.Message);
                }
            }
        }
    }
}
