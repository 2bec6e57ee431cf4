/*
 * Turns a finished backup, restore or transfer into the results page, returns the window to the
 * job list, sends the request that starts a job, and reads command-line switches into static
 * flags. On the results path, the raw bytes in mPageManagerMessage are unpacked into a
 * MessageStruct. Its '@'-separated totals are parsed on the UI thread into page text, status
 * colour and a shutdown decision, and a separate thread then runs the countdown or closes the app.
 * LaunchIncrementalBackup sets mFullBackup, which the results page later reads to pick its
 * heading. Every Args* property tests bits in mAppArguments, so they reflect switches only after
 * LoadAppArguments has filled it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Threading;

using Shared;

using BackupSettings.DataAccess;
using BackupSettings.Resources;
using BackupSettings.Model;
using BackupUtilities;
using static BackupUtilities.PipeServer;

using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using BackupUtilities.Shared;

namespace BackupSettings
{
    public partial class MainWindow : Window
    {
        #region Class Initialization

        /// <summary>
        /// Works in three dispatcher passes with pauses between them. The first pass sets the title
        /// and creates the page if needed. The second fills the in-progress page to 100% and copies
        /// the device details. The third parses the totals and status, writes the recovery-key
        /// file, sets the buttons and starts the shutdown thread. Each Dispatcher.Invoke blocks the
        /// caller until its UI work is done, so the 2-second sleep runs on the calling thread
        /// between passes. An exception outside the inner try blocks, such as one while unpacking
        /// the message, is logged and ends the method.
        /// </summary>
        private void DisplayBackupResultsPage()
        {
            try
            {
                // Send priority runs ahead of queued input and render work, so the title and
                // mBackupResultsPage exist before the later ContextIdle passes use them.
                Dispatcher.Invoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
                {
                   // Cloning is tested before a booted backup drive, so a config with both flags
                   // set gets the transfer title.
                   if (mBackupConfig.ConfigCloningSoftware)
                    {
                        Title = AppStrings.App_Transfer + ": " + AppStrings.App_Complete;
                    }
                    else if (mBackupConfig.IsBackupDriveBooted)
                    {
                        Title = AppStrings.App_Restore + ": " + AppStrings.App_Complete;
                    }
                    else
                    {
                        Title = AppStrings.App_Backup + ": " + AppStrings.App_Complete;
                    }

                    // The results control is created on the first call and reused on later ones;
                    // it is placed in row 1 of the tab grid and spans two rows.
                    if (mBackupResultsPage == null)
                    {
                        mBackupResultsPage = new CtrlBackupResults();
                        Grid.SetRow(mBackupResultsPage, 1);
                        Grid.SetRowSpan(mBackupResultsPage, 2);
                        Tab7Grid.Children.Add(mBackupResultsPage);
                        mAppLog.LogText("DisplayBackupResultsPage: mBackupResultsPage initialized");
                    }
                    // The target image binds to the current device object, which may be null; the
                    // second pass hides the capacity and interface fields in that case.
                    mBackupResultsPage.imgResultsTarget.DataContext = mDevice;

                    // In restore, cloning and secure-boot modes the wizard's Next button is hidden
                    // and the Complete button is disabled until the third pass enables it again.
                    if (mBackupConfig.IsBackupDriveBooted || mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigSecureBootSoftware)
                    {
                        btnNext.Visibility = Visibility.Hidden;
                        mBackupResultsPage.btnTab7Complete.IsEnabled = false;
                    }
                }), null);

                // The byte buffer mPageManagerMessage is copied into unmanaged memory sized to
                // MessageStruct and read back as that struct. The buffer must hold at least
                // messageSize bytes, or Copy throws and the outer catch logs it. The unmanaged
                // block is freed as soon as the struct has been built.
                var messageSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MessageStruct));
                var pAddr = System.Runtime.InteropServices.Marshal.AllocHGlobal(messageSize);
                System.Runtime.InteropServices.Marshal.Copy(this.mPageManagerMessage, 0, pAddr, messageSize);
                MessageStruct ms = (MessageStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(pAddr, typeof(MessageStruct));
                System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)pAddr);

                // The whole result string is logged here, before the parsing below consumes it
                // field by field.
                mAppLog.LogText("DisplayBackupResults: Backup results=" + ms.message);

                // ContextIdle runs after pending layout and input, so the in-progress page can
                // draw its final state.
                Dispatcher.Invoke(DispatcherPriority.ContextIdle, new SendOrPostCallback(delegate
                {
                    // update the progress bar
                    try
                    {
                        // get the opportunity to see the full progress bar and '+' count at the very end of the backup
                        mBackupInProgressPage.tbTab6TotalPercent.Text = "100%";
                        mBackupInProgressPage.pbTab6TransferProgress.Value = mBackupInProgressPage.mUsedCapacity;
                        // Taskbar progress uses a 0.0 to 1.0 scale, so 1.0 shows the taskbar
                        // button as full.
                        this.TaskbarItemInfo.ProgressValue = 1.0;
                        mBackupResultsPage.tbTab7DeviceCapacity.Visibility = Visibility.Visible;
                        mBackupResultsPage.tbTab7DeviceCapacityCap.Visibility = Visibility.Visible;
                        mBackupResultsPage.tbTab7DeviceInterface.Visibility = Visibility.Visible;
                        // Model, capacity and interface text is copied from the in-progress page,
                        // so both pages show the same device.
                        mBackupResultsPage.tbTab7DeviceModel.Text = mBackupInProgressPage.tbTab6DeviceModel.Text;
                        mBackupResultsPage.tbTab7DeviceCapacity.Text = mBackupInProgressPage.tbTab6DeviceCapacity.Text;
                        mBackupResultsPage.tbTab7DeviceInterface.Text = mBackupInProgressPage.tbTab6DeviceInterface.Text;
                        
                        // With no device, the capacity and interface labels just made visible are
                        // hidden again; the copied model text stays.
                        if (mDevice == null)
                        {
                            mBackupResultsPage.tbTab7DeviceCapacity.Visibility = Visibility.Hidden;
                            mBackupResultsPage.tbTab7DeviceCapacityCap.Visibility = Visibility.Hidden;
                            mBackupResultsPage.tbTab7DeviceInterface.Visibility = Visibility.Hidden;
                        }
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("DisplayBackupResultsPage: Update progress bar error=" + ex.Message);
                    }
                }), null);

                // Leaves about two seconds in which the filled progress bar stays on screen before
                // the results page replaces it.
                Thread.Sleep(2000);

                string homeKeySent = string.Empty;
                // Only cloning runs look for a recovery key. The +8 skips the 7-character HOMEKEY
                // marker and one separator, so "...HOMEKEY 1234-5678" yields "1234-5678". When no
                // key is found homeKeySent stays empty, and that later decides whether the key
                // file is written.
                if (mBackupConfig.ConfigCloningSoftware && (ms.message.Contains("HOMEKEY")))
                {
                    homeKeySent = ms.message.Substring(ms.message.IndexOf("HOMEKEY")+8);
                }

                Dispatcher.Invoke(DispatcherPriority.ContextIdle, new SendOrPostCallback(delegate
                {
                    // The message is consumed from left to right: each field ends at the next '@'
                    // and is removed along with its separator before the next IndexOf. The
                    // expected layout is files@folders@bytes@elapsed@rate@status.
                    int i = 0;

                    // When the message contains "/GPT", everything up to and including the first
                    // space is dropped, so "/GPT 1,024@..." becomes "1,024@...".
                    if (ms.message.IndexOf("/GPT") != -1)
                    {
                        i = ms.message.IndexOf(' ');
                        ms.message = ms.message.Remove(0, i + 1);
                    }

                    try
                    {
                        // file count

                        i = ms.message.IndexOf('@');
                        // Each nested if stops parsing when a separator is missing, and the fields
                        // not reached keep whatever text the page already had.
                        if (i != -1)
                        {
                            string s = ms.message.Substring(0, i);
                            // The file count is shown exactly as received, commas included. Commas
                            // are stripped only for the numeric copy used in the status decision.
                            mBackupResultsPage.tbTab7FilesTrans.Text = s;
                            mAppLog.LogText("DisplayBackupResultsPage: Files transferred  = " + s);
                            s = s.Replace(",", "");
                            // Convert throws on non-numeric text. The catch below logs that as a
                            // totals error, and the remaining fields and the status are skipped.
                            UInt64 fileCount = Convert.ToUInt64(s);

                            // folder count
                            ms.message = ms.message.Remove(0, i + 1);
                            i = ms.message.IndexOf('@');
                            if (i != -1)
                            {
                                // The folder label shows mFolderTotal from the in-progress page
                                // with thousands separators, not the folder field of the message;
                                // the parsed field is only logged.
                                mBackupResultsPage.tbTab7FoldersTrans.Text = string.Format("{0:#,##0}", mBackupInProgressPage.mFolderTotal);
                                var folders = ms.message.Substring(0, i);

                                UInt64 numFolders;
                                // ReplaceAll is given ",. " as the characters to strip, so "1,234"
                                // and "1.234" both parse as 1234 in base 10.
                                numFolders = Convert.ToUInt64(BackupUtilities.BackupUtil.ReplaceAll(folders, ",. ", ""), 10);
                                mAppLog.LogText("DisplayBackupResultsPage: Folders transferred= " + numFolders.ToString("n0"));
                                ms.message = ms.message.Remove(0, i + 1);

                                // byte count
                                i = ms.message.IndexOf('@');
                                if (i != -1)
                                {  
                                    //convert byte text count to an integer value
                                    var byteCount = ms.message.Substring(0, i);
                                    UInt64 numBytes;
                                    // numBytes feeds both the display text and the no-change check
                                    // in the status branch below.
                                    numBytes = Convert.ToUInt64(BackupUtilities.BackupUtil.ReplaceAll(byteCount, ",. ", ""), 10);
                                    
                                    //convert byte integer value to readable text
                                    string byteString = numBytes.ToFileSize();

                                    mBackupResultsPage.tbTab7BytesTrans.Text = byteString;
                                    mAppLog.LogText("DisplayBackupResultsPage: Bytes transferred  = " + numBytes.ToString("n0") + " (" + byteString + ")");
                                    ms.message = ms.message.Remove(0, i + 1);

                                    // elapsed time
                                    i = ms.message.IndexOf('@');
                                    if (i != -1)
                                    {
                                        // Elapsed time is read as a fixed 12-character field, not
                                        // up to the separator. Its '&' characters become spaces,
                                        // and Remove(0, 13) drops those 12 characters plus the
                                        // following '@'. The '@' index found just above is only
                                        // checked for presence.
                                        mBackupResultsPage.tbTab7ElapsedTime.Text = BackupUtilities.BackupUtil.ReplaceAll(ms.message.Substring(0, 12), "&", " ");
                                        mAppLog.LogText("DisplayBackupResultsPage: Elapsed time       = " + mBackupResultsPage.tbTab7ElapsedTime.Text);
                                        ms.message = ms.message.Remove(0, 13);

                                        //transfer rate
                                        i = ms.message.IndexOf('@');
                                        if (i != -1)
                                        {
                                            // The rate is in megabytes per minute. Values above
                                            // 999 are scaled by 1,000,000 to bytes and formatted
                                            // as a file size, so 1500 becomes 1,500,000,000 bytes.
                                            // Smaller values print as, for example, "850 MB / "
                                            // followed by the minute label.
                                            UInt64 MbMinute = Convert.ToUInt64(ms.message.Substring(0, i), 10);

                                            if(MbMinute > 999)
                                            {
                                                mBackupResultsPage.tbTab7TransferSpeed.Text = (MbMinute * 1000000).ToFileSize() + " / " + AppStrings.Misc_Minute;
                                            }
                                            else
                                            {
                                                mBackupResultsPage.tbTab7TransferSpeed.Text = MbMinute.ToString() + " MB / " + AppStrings.Misc_Minute;
                                            }
                                            
                                            mAppLog.LogText("DisplayBackupResultsPage: Backup rate        = " + mBackupResultsPage.tbTab7TransferSpeed.Text);
                                            ms.message = ms.message.Remove(0, i + 1);

                                            // The status starts in the primary text colour, which
                                            // is replaced by a warning or error colour only on the
                                            // non-success branch.
                                            mBackupResultsPage.tbTab7Status.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorPrimaryText"]);

                                            // return status
                                            mBackupResultsPage.mBackupStatus = Convert.ToInt32(ms.message);

                                            // Whatever text remains after the rate field is parsed
                                            // as the integer status. Success needs status 0 and at
                                            // least one file, so status 0 with zero files goes to
                                            // the branch below.
                                            if ((mBackupResultsPage.mBackupStatus == 0) && (fileCount != 0))
                                            {
                                                // The success wording checks a booted backup drive
                                                // before cloning, the opposite order from the title,
                                                // so restore wording wins if both flags are set.
                                                if (mBackupConfig.IsBackupDriveBooted)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultOkRestore;
                                                }
                                                else if (mBackupConfig.ConfigCloningSoftware)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultOkTransfer;
                                                }
                                                else
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultOkBackup;
                                                }
                                            }
                                            else
                                            {
                                                // showErrorForeground picks the error colour over
                                                // the warning colour. allowShutdownError lets a
                                                // pending shutdown go ahead despite a non-success
                                                // result.
                                                bool showErrorForeground = true;
                                                bool allowShutdownError = false;

                                                // Status 0 with zero bytes is only a warning. After
                                                // a completed initial backup it reads as no changes
                                                // and still allows shutdown; otherwise it reads as
                                                // incomplete. Status 0 with zero files but a nonzero
                                                // byte count matches none of the codes below and
                                                // shows the generic error.
                                                if (numBytes == 0 && mBackupResultsPage.mBackupStatus == 0)
                                                {
                                                    if (mJobs.mCurrentJob.IsInitialBackupComplete)
                                                    {
                                                        mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_NoChanges;
                                                        allowShutdownError = true;    //deliberately allowing an incremental no change backup to shutdown
                                                    }
                                                    else
                                                    {
                                                        mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Incomplete;
                                                    }

                                                    showErrorForeground = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == PreBackup.ERROR_OPERATION_CANCELLED_BY_USER)
                                                {
                                                    // User cancellation, code 112 and code 1167 are
                                                    // shown in the warning colour; the other mapped
                                                    // codes and any unmapped code use the error colour.
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Cancel;
                                                    showErrorForeground = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 112)   //drive full
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_DriveFull;
                                                    showErrorForeground = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 1167)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultNoDevice;
                                                    showErrorForeground = false;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 271106)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_ShadowCopy;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 10)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Inaccessible;
                                                }
                                                else if (mBackupResultsPage.mBackupStatus == 4308)
                                                {
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.BackupResult_Unavailable;
                                                }
                                                else
                                                {
                                                    // Any status not matched above, negative values
                                                    // included, gets the generic error text.
                                                    mBackupResultsPage.tbTab7Status.Text = AppStrings.Page6_tbResultError;
                                                }

                                                mBackupResultsPage.tbTab7Status.Foreground = (showErrorForeground) 
                                                    ? (SolidColorBrush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorResultsError"])
                                                    : (SolidColorBrush)new BrushConverter().ConvertFromString(SkinSettingsAccess.resourceMap["ColorResultsWarning"]);

                                                // Status texts longer than 25 characters are moved
                                                // to column 11 of the results control's grid instead
                                                // of their default column.
                                                if (mBackupResultsPage.tbTab7Status.Text.Length > 25)
                                                {
                                                    Grid.SetColumn(mBackupResultsPage.tbTab7Status, 11);
                                                }

                                                // mShutdownStatus is also read by the shutdown
                                                // thread started at the end of this pass, so
                                                // clearing it here stops the countdown from running.
                                                if (mShutdownStatus && (allowShutdownError == false))
                                                {
                                                    mShutdownStatus = false;    //don't shutdown pc if backup failed
                                                }
                                            }

                                            // The window title now shows the status text in place
                                            // of the "complete" title set in the first pass; this
                                            // happens only when all six fields were parsed.
                                            Title = mBackupResultsPage.tbTab7Status.Text;
                                            mAppLog.LogText("DisplayBackupResultsPage: Backup status      = " + mBackupResultsPage.tbTab7Status.Text);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("DisplayBackupResultsPage: Fetch totals error=" + ex.Message);
                    }

                    try
                    {
                        // The key file is written to the desktop only when a key was found. Any
                        // existing file of that name is deleted first, so AppendText starts a new
                        // file.
                        if (homeKeySent != string.Empty)
                        {
                            mBackupResultsPage.bdrBitLockerButton.Visibility = Visibility.Visible;
                            var filePath = GetSpecialFolderPath.GetDesktopFolder() + "\\BitLocker Recovery Key.txt";

                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }

                            using (StreamWriter sw = File.AppendText(filePath))
                            {
                                // Labels are left-aligned in a 15-character column and values
                                // padded to 50 characters; the date uses the general format of the
                                // current UI culture.
                                sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_DateCreated + ":", DateTime.Now.ToString("G", Thread.CurrentThread.CurrentUICulture));
                                sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_PcName + ":", Environment.MachineName);
                                sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_UserName + ":", Environment.UserName);
                                sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_OsVersion + ":", OSVersionInfo.Name + " " + OSVersionInfo.Edition);
                                sw.WriteLine("{0,-15}{1,-50}", AppStrings.App_Product + ":", SkinSettingsAccess.ProductFullName);
                                sw.WriteLine("");
                                // The key is written with its dashes removed, so "1234-5678"
                                // becomes "12345678".
                                sw.WriteLine(AppStrings.Encrypt_RecoveryIdHeader + ": " + homeKeySent.Replace("-", ""));
                            }

                            // Sets the encryption page's browse path to the desktop, where the key
                            // file was just saved.
                            mEncryptionPage.editBrowsePath.Text = GetSpecialFolderPath.GetDesktopFolder();
                        }

                        ChangeAOSTabConfiguration(5, 6, true);

                        // On success the caption names the finished operation. On failure the
                        // caption is cleared and only the flashing title reports the failure.
                        if (mBackupResultsPage.mBackupStatus == 0)
                        {
                            if (mBackupConfig.IsBackupDriveBooted)
                            {
                                mBackupResultsPage.tbResultsCaption.Text = AppStrings.Page6_tbTitle2Restore;
                            }
                            else if (mBackupConfig.ConfigCloningSoftware)
                            {
                                mBackupResultsPage.tbResultsCaption.Text = AppStrings.Page6_tbTitle2Transfer;
                            }
                            else
                            {
                                mBackupResultsPage.tbResultsCaption.Text = AppStrings.Page6_tbTitle2Backup;
                            }

                            if (mBackupConfig.ConfigCloningSoftware || mBackupConfig.IsBackupDriveBooted)
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleTransfer;
                            }
                            else
                            {
                                // LaunchIncrementalBackup sets mFullBackup to 1 only for
                                // incremental runs, so any other value, 2 included, shows the
                                // full-backup heading.
                                if (mFullBackup != 1)
                                {
                                    mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleBackupFull;
                                }
                                else
                                {
                                    mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleBackup;
                                }
                            }
                        }
                        else
                        {
                            if (mBackupConfig.ConfigCloningSoftware)
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleTransferFailed;
                            }
                            else if (mBackupConfig.IsBackupDriveBooted)
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleRestoreFailed;
                            }
                            else
                            {
                                mBackupResultsPage.mFlashingTextBinding.FlashingText = AppStrings.Page6_tbTitleBackupFailed;
                            }

                            mBackupResultsPage.tbResultsCaption.Text = string.Empty;
                        }

                        GetHelpMessage(HelpStatePages.TransferComplete);
                        TabItem7Results.IsSelected = true;
                        TabItem6Backup.Visibility = Visibility.Collapsed;

                        // Same split as the first pass: special modes enable the results page's
                        // Complete button, and the normal wizard enables Next.
                        if (mBackupConfig.IsBackupDriveBooted || mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigSecureBootSoftware) 
                        {
                            mBackupResultsPage.btnTab7Complete.IsEnabled = true;
                        }
                        else
                        {
                            btnNext.IsEnabled = true;
                        }

                        // The Complete button is hidden whenever the recovery-key button is
                        // visible, so that button is the only way forward on that screen.
                        if (mBackupResultsPage.bdrBitLockerButton.Visibility is Visibility.Visible)
                        {
                            // don't show Complete button when disk encryption button is visible
                            mBackupResultsPage.btnTab7Complete.Visibility = Visibility.Hidden;
                        }

                        // LaunchIncrementalBackup never assigns 0 to mFullBackup, so this applies
                        // only to system-backup runs started by other means; it starts the
                        // popup-closing thread with 5000 as its argument.
                        if (mJobs.mCurrentJob.IsSystemBackup && mFullBackup == 0)
                        {
                            CloseAutoPlay.StartClosePopupThread(5000);
                        }

                        // The shutdown panel appears only for non-cloning runs that still have
                        // shutdown enabled after the status checks above.
                        mBackupResultsPage.stackShutdown.Visibility = (!mBackupConfig.ConfigCloningSoftware && mShutdownStatus) ? Visibility.Visible : Visibility.Hidden;
                    }
                    catch (Exception ex)
                    {
                        mAppLog.LogError("DisplayBackupResultsPage: Show results screen error=" + ex.Message);
                    }

                    // Special modes get no extra step here. In the normal wizard a 4-second pause
                    // runs on the dispatcher thread inside this Invoke, and then the done state,
                    // the Next button and the cursor are released.
                    if (mBackupConfig.IsBackupDriveBooted || mBackupConfig.ConfigCloningSoftware || mBackupConfig.ConfigSecureBootSoftware)
                    {
                        //Not enabled here
                    }
                    else
                    {
                        Thread.Sleep(4000);

                        MainWindowBindingSettings.Instance.IsDoneButton = 1;

                        btnNext.IsEnabled = true;
                        // Clearing OverrideCursor undoes the wait cursor that
                        // LaunchIncrementalBackup set.
                        Mouse.OverrideCursor = null;
                    }

                    //Start shutdown thread
                    Thread thread;
                    // The follow-up runs on its own thread, so the countdown does not hold up this
                    // dispatcher pass. It reads mShutdownStatus as it stands after the checks
                    // above may have cleared it.
                    thread = new Thread(() =>
                    {
                        if (mBackupConfig.ConfigCloningSoftware == false && mShutdownStatus)
                        {
                            mBackupResultsPage.ResultsShutdownCountdown();
                        }
                        else
                        {
                            // A scheduled run closes the application by itself unless the user
                            // cancelled it, in which case the window stays open.
                            if (ArgsIsScheduledBackup && (mBackupResultsPage.mBackupStatus != PreBackup.ERROR_OPERATION_CANCELLED_BY_USER))
                            {
                                //exit application
                                this.CloseApp();
                            }
                        }
                    });

                    thread.Start();
                }), null);
            }
            catch (Exception ex)
            {
                mAppLog.LogError("DisplayBackupResultsPage: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the window to the job list. It clears installation mode, hides both navigation
        /// buttons, prunes unused job records, creates or reinitializes the list control and stores
        /// ransomware-protection target drives. It then rebinds the job list at background
        /// priority. Title and controls are set directly, which WPF allows only on the dispatcher
        /// thread.
        /// </summary>
        private void DisplayBackupJobListPage()
        {
            Title = GetTitle();

            ArgsIsInstallation = false;
            btnNext.Visibility = Visibility.Hidden;
            btnBack.Visibility = Visibility.Hidden;
            this.mJobEditorBackupLaunch = false;
            TabItemJobList.IsSelected = true;

            //clean up any unused job guids
            BackupJobRepository.Inst.RemoveUnusedJobs();

            // Survival-software configs centre the demo text and show the activation grid; nothing
            // here hides them again for other configs.
            if (mBackupConfig.ConfigSurvivalSoftware)
            {
                tbDemo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                gridActivate.Visibility = Visibility.Visible;
            }

            // The first call creates the list control. Later calls first handle
            // ransomware-protection state and then reinitialize the existing control.
            if (mBackupJobListPage == null)
            {
                mBackupJobListPage = new CtrlBackupJobList();
                Grid.SetRow(mBackupJobListPage, 1);
                JobListGrid.Children.Add(mBackupJobListPage);
                mAppLog.LogText("DisplayBackupJobListPage: mBackupJobListPage initialized");
            }
            else
            {
                try
                {
                    // When the current job has ransomware protection and mRpOnAfterEdit is false,
                    // the target drive's signature is stored in one of two fields, chosen by job
                    // kind. Otherwise both fields are cleared to empty.
                    if (mRpOnAfterEdit == false && BackupJobRepository.Inst.mCurrentJob.IsRansomwareProtection == true)
                    {
                        Devices targetDrive = null;
                        bool isVhdSys = (mJobs.mCurrentJob?.IsVhdSystemBackup == true);
                        // VHD system jobs are looked up by their VHD host drive, and all other
                        // jobs by their target signature.
                        var vhdOrDataTargetDeviceSig = (isVhdSys is true) ? mJobs.mCurrentJob.VhdHost : mJobs.mCurrentJob.TargetSignature;

                        // If devices is null the lookup is skipped and targetDrive stays null, so
                        // both stored signatures keep their earlier values.
                        devices?.mDeviceSigLookup.TryGetValue(vhdOrDataTargetDeviceSig, out targetDrive);

                        if (targetDrive != null)
                        {
                            if (isVhdSys is true)
                            {
                                mVhdRpOffForEdit = targetDrive.DeviceSignature;
                            }
                            else
                            {
                                mSysRpOffForEdit = targetDrive.DeviceSignature;
                            }
                        }
                    }
                    else
                    {
                        mVhdRpOffForEdit = string.Empty;
                        mSysRpOffForEdit = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    mAppLog.LogError("DisplayBackupJobListPage: Drive Shadow change exception error=" + ex.Message);
                }

                mBackupJobListPage.Initialize();
            }

            // The "@" in the title template is replaced with the product name.
            mBackupJobListPage.mFlashingTextBinding.FlashingText = AppStrings.Page1_tbTitle.Replace("@", SkinSettingsAccess.ProductName);

            GetHelpMessage(HelpStatePages.BackupJobManager);

            // At Background priority, after pending layout and input, DataContext is cleared and
            // then reassigned, so the list view rebinds to mJobs.mJobs even when the collection
            // instance is the same.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
            new ThreadStart(() =>
            {
                try
                {
                    // reset listview items
                    mBackupJobListPage.lvBackupJobs.DataContext = null;
                    mBackupJobListPage.lvBackupJobs.DataContext = mJobs.mJobs;
                }
                catch (Exception ex)
                {
                    mAppLog.LogError("DisplayBackupJobListPage: Refresh the jobs list exception error=" + ex.Message);
                    // If the rebind throws, one more attempt is queued at Background priority; a
                    // failure in that attempt is swallowed silently.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                    new ThreadStart(() =>
                    {
                        try
                        {
                            // reset listview items
                            mBackupJobListPage.lvBackupJobs.DataContext = null;
                            mBackupJobListPage.lvBackupJobs.DataContext = mJobs.mJobs;
                        }
                        catch (Exception)
                        {
                        }
                    }));
                }
            }));
        }

        /// <summary>
        /// Shows the in-progress page with a wait cursor, then builds a command for the current job
        /// on a new thread and sends it to the service pipe, so the send does not hold up the UI
        /// thread. mFullBackup records the kind of run for the results page: 2 for full and 1 for
        /// incremental.
        /// </summary>
        public void LaunchIncrementalBackup(bool fullData)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            // display wait screen on foreground 
            this.DisplayUiPage(UiPage.BackupInProgressPage);

            // send message to service to start incremental backup on a thread
            var thread = new Thread(() =>
            {
                MessageStruct ms = new MessageStruct();
                ms.id = MessageFlag.INCREMENTAL_BACK_UP;

                // A full run is forced when the caller asks for one or when the job has never
                // completed an initial backup.
                if (fullData || !mJobs.mCurrentJob.IsInitialBackupComplete)
                {
                    mFullBackup = 2;
                    ms.message = "/GUID " + mJobs.mCurrentJobGuid.ToString() + " /FULL";
                }
                else
                {
                    mFullBackup = 1;
                    ms.message = "/GUID " + mJobs.mCurrentJobGuid.ToString();
                }

                // /INC is added only when the initial backup is complete and a full run was not
                // asked for, so it never appears with /FULL. For example, a completed job with
                // fullData false, shutdown enabled and a scheduled launch sends "/GUID <guid> /INC
                // /shutdown /TASK".
                if (mJobs.mCurrentJob.IsInitialBackupComplete && !fullData)
                {
                    ms.message += " /INC";
                }

                if (mJobs.mCurrentJob.IsShutdownOnComplete)
                {
                    ms.message += " /shutdown";
                }

                // The purge and task switches come from the flags that LoadAppArguments parsed;
                // purge can also be changed through the ArgsIsPurgeVersions setter.
                if (ArgsIsPurgeVersions)
                {
                    ms.message += " /PurgeVersions";
                }

                if (ArgsIsScheduledBackup)
                {
                    ms.message += " /TASK";
                }

                // Nothing is returned to the caller; the worker thread ends once SendMessage
                // returns.
                mServicePipe.SendMessage(ms);
            });

            thread.Start();
        }

        /// <summary>
        /// Joins every command-line argument, the executable path included, into mArgumentList with
        /// a space after each, then sets a bit in mAppArguments for each switch it finds. Matching
        /// is by substring and case-sensitive, so "/FULL" and "/FullSystem" stay distinct, but
        /// switch text that appears inside a path also matches.
        /// </summary>
        public static void LoadAppArguments()
        {
            string[] args = Environment.GetCommandLineArgs();

            foreach (string a in args)
            {
                // mArgumentList is appended to and never reset here, so a second call would add
                // the arguments again.
                mArgumentList = mArgumentList + a + " ";
            }

            if (mArgumentList.IndexOf("/LicenseOK") != -1)
            {
                mAppArguments |= AppArgumentType.LicenseOk;
            }

            if (mArgumentList.IndexOf("/GUID") != -1)
            {
                mAppArguments |= AppArgumentType.JobGuid;
            }

            if (mArgumentList.IndexOf("/FULL") != -1)
            {
                mAppArguments |= AppArgumentType.FullDataBackup;
            }

            if (mArgumentList.IndexOf("/fullmonthly") != -1)
            {
                mAppArguments |= AppArgumentType.MonthlyFullSys;
            }

            if (mArgumentList.IndexOf("/LoadVhdManager") != -1)
            {
                mAppArguments |= AppArgumentType.LoadVhdPage;
            }

            if (mArgumentList.IndexOf("/VhdRestore") != -1)
            {
                mAppArguments |= AppArgumentType.VhdRestore;
            }

            if (mArgumentList.IndexOf("/LoadJobEditor") != -1)
            {
                mAppArguments |= AppArgumentType.LoadJobEditor;
            }

            if (mArgumentList.IndexOf("/ShutdownOption") != -1)
            {
                mAppArguments |= AppArgumentType.SetShutdownOpt;
            }

            if (mArgumentList.IndexOf("/PurgeVersions") != -1)
            {
                mAppArguments |= AppArgumentType.PurgeVersionsOpt;
            }

            if (mArgumentList.IndexOf("/WINPE") != -1)
            {
                mAppArguments |= AppArgumentType.WinPeAccess;
            }

            if (mArgumentList.IndexOf("/Restore") != -1)
            {
                mAppArguments |= AppArgumentType.PerformRestore;
            }

            if (mArgumentList.IndexOf("/FullSystem") != -1)
            {
                mAppArguments |= AppArgumentType.FullSysBackup;
            }

            if (mArgumentList.IndexOf("/TASKSCHEDULER") != -1)
            {
                mAppArguments |= AppArgumentType.ScheduledBackup;
            }

            if (mArgumentList.IndexOf("/DriverReboot") != -1)
            {
                mAppArguments |= AppArgumentType.DriverReboot;
            }


            // The VHD path is read between "/VHD |" and the next "|", with start+6 skipping the
            // 6-character prefix. For example, "/VHD |D:\img.vhdx| " yields "D:\img.vhdx", and the
            // bar delimiters let the path contain spaces.
            if (mArgumentList.IndexOf("/VHD") != -1)
            {
                int start = mArgumentList.IndexOf("/VHD |");
                ArgsVhdPath = mArgumentList.Substring(start + 6, mArgumentList.IndexOf("|", start + 6) - start - 6);
            }

            // Installation mode means the licence switch with exactly one argument after the
            // executable, and neither a job GUID nor the editor switch.
            if (ArgsIsLicenseOk && (args.Length == 2) && !ArgsIsJobGuid && !ArgsIsLoadJobEditor)
            {
                ArgsIsInstallation = true;
            }
        }

        /// <summary>
        /// Each Args* getter masks out its own bit, so it is true only while that flag is set, and
        /// later setter changes to mAppArguments show up immediately.
        /// </summary>
        public static bool ArgsIsLicenseOk
        {
            get { return (mAppArguments & AppArgumentType.LicenseOk) == AppArgumentType.LicenseOk; }
        }

        public static bool ArgsIsJobGuid
        {
            get { return (mAppArguments & AppArgumentType.JobGuid) == AppArgumentType.JobGuid; }
        }

        public static bool ArgsIsFullDataBackup
        {
            get { return (mAppArguments & AppArgumentType.FullDataBackup) == AppArgumentType.FullDataBackup; }
        }

        public static bool ArgsIsMonthlyFullSys
        {
            get { return (mAppArguments & AppArgumentType.MonthlyFullSys) == AppArgumentType.MonthlyFullSys; }
        }

        public static bool ArgsIsLoadVhdManager
        {
            get
            {
                // The first read computes the value from the flag and stores it in the nullable
                // field. Later reads return that cached value even if mAppArguments changes, and
                // the setter replaces it directly.
                if (_argsIsLoadVhdManager == null)
                {
                    _argsIsLoadVhdManager = ((mAppArguments & AppArgumentType.LoadVhdPage) == AppArgumentType.LoadVhdPage);
                }

                return (bool)_argsIsLoadVhdManager;
            }
            set
            {
                _argsIsLoadVhdManager = value;
            }
        }

        public static bool ArgsIsShutdownOptionSet
        {
            get { return (mAppArguments & AppArgumentType.SetShutdownOpt) == AppArgumentType.SetShutdownOpt; }
            set
            {
                if (value == false)
                {
                    // The setters clear a flag by ANDing with its complement and set it by ORing,
                    // through uint casts, which leaves every other flag bit unchanged.
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.SetShutdownOpt);
                }
                else
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.SetShutdownOpt);
                }
            }
        }

        public static bool ArgsIsPurgeVersions
        {
            get { return (mAppArguments & AppArgumentType.PurgeVersionsOpt) == AppArgumentType.PurgeVersionsOpt; }
            set
            {
                if (value == false)
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.PurgeVersionsOpt);
                }
                else
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.PurgeVersionsOpt);
                }
            }
        }



        /// <summary>
        /// Reports the WinPeAccess flag, which the /WINPE switch sets.
        /// </summary>
        public static bool ArgsIsCreateFlashDriveNow
        {
            get { return (mAppArguments & AppArgumentType.WinPeAccess) == AppArgumentType.WinPeAccess; }
        }


        public static bool ArgsIsScheduledBackup
        {
            get { return (mAppArguments & AppArgumentType.ScheduledBackup) == AppArgumentType.ScheduledBackup; }
        }

        public static bool ArgsIsDriverReboot
        {
            get { return (mAppArguments & AppArgumentType.DriverReboot) == AppArgumentType.DriverReboot; }
        }

        public static bool ArgsIsFullSysBackup
        {
            get { return (mAppArguments & AppArgumentType.FullSysBackup) == AppArgumentType.FullSysBackup; }
            set
            {
                if (value == false)
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.FullSysBackup);
                }
                else
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.FullSysBackup);
                }
            }
        }

        public static bool ArgsIsRestoreProcess
        {
            get { return (mAppArguments & AppArgumentType.PerformRestore) == AppArgumentType.PerformRestore; }
            set
            {
                if (value == false)
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.PerformRestore);
                }
                else
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.PerformRestore);
                }
            }
        }

        public static bool ArgsIsLoadJobEditor
        {
            get { return (mAppArguments & AppArgumentType.LoadJobEditor) == AppArgumentType.LoadJobEditor; }
            set
            {
                if (value == false)
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.LoadJobEditor);
                }
                else
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.LoadJobEditor);
                }
            }
        }

        public static bool ArgsIsVhdRestore
        {
            get { return (mAppArguments & AppArgumentType.VhdRestore) == AppArgumentType.VhdRestore; }
            set
            {
                if (value == false)
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments & ~(uint)AppArgumentType.VhdRestore);
                }
                else
                {
                    mAppArguments = (AppArgumentType)((uint)mAppArguments | (uint)AppArgumentType.VhdRestore);
                }
            }
        }


        public bool IsTrialSoftware
        {
            // The getter is true only for a trial build without active debug logging. The setter
            // stores into IsTrialSoftwareProperty, which the getter does not read.
            get { return (SoftwareTrial.IsTrial && !Logging.IsDebuggingActive); }
            set { SetValue(IsTrialSoftwareProperty, value); }
        }

        /// <summary>
        /// Used by MainPopup so user can move the window.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window can be dragged unless the formatter tab is selected. DragMove needs the
            // left button down, which this left-button handler ensures.
            if (TabItem5Formatter.IsSelected == false)
            {
                // stop moving window while format is ongoing
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }
        }

        public string GetTitle()
        {
            // In trial mode the "@" in the trial header is replaced by the remaining day count, so
            // 12 days puts "12" in its place after the product name.
            if (IsTrialSoftware)
            {
                return SkinSettingsAccess.ProductName + ": " + AppStrings.Trial_Tooltip_Header.Replace("@", SoftwareTrial.TrialDaysRemaining.ToString());
            }

            return SkinSettingsAccess.ProductName;
        }

        #endregion Class Initialization
    }
}
