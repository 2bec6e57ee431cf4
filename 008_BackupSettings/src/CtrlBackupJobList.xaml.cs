/*
 * Shows the backup jobs in a list view and turns the user's actions on that list into dialogs,
 * page changes and messages to the background service. The shared MainWindow.mJobs state links the
 * steps. A selection change sets mCurrentJob, and the edit, remove and launch handlers then act on
 * that job, logging an error when it is null. After a job changes, the list view's DataContext is
 * set to null and then back to the job collection so every binding reads the new values. Launch
 * runs an external launcher on a worker thread, then returns to the UI thread through the
 * dispatcher to pick the next page from the launcher's exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BackupSettings.TreeBrowser.Controllers;
using BackupSettings.DataAccess;
using BackupSettings.Dialogs;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupUtilities;
using static BackupUtilities.PipeServer;
using Shared;
using System.Runtime.CompilerServices;

namespace BackupSettings
{
  /// <summary>
  /// Interaction logic for BackupJobList.xaml
  /// </summary>
  public partial class CtrlBackupJobList: UserControl
  {
    /// <summary>
    /// Set once, when the type is first used, by casting the application's main window. The main
    /// window must already be a MainWindow at that point; if not, this is null and the
    /// constructor's FormatText call throws into its catch.
    /// </summary>
    private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

    public CtrlBackupJobList()
    {
      // Exceptions here are only logged and not rethrown, so a failure can leave the control
      // partly set up but still displayed.
      try
      {
        InitializeComponent();

        mMainWin.FormatText(ref JobEditorCaption, MainWindow.UiType.SmallCaption);

        // Each grid binds against this control, so XAML bindings to EmptyJobList and
        // ProfessionalJobExists resolve to the dependency properties below.
        this.gridAddJob.DataContext             = this;
        this.gridAddJob.DataContext             = this;
        this.gridNoJobs.DataContext             = this;
        this.gridEditJob.DataContext            = this;
        this.gridSchedule.DataContext           = this;
        this.gridRemoveJob.DataContext          = this;
        this.gridLaunchJob.DataContext          = this;
        // The caption binds to its own FlashingCaption object. That object exists here because
        // field initializers run before the constructor body.
        this.JobEditorCaption.DataContext       = mFlashingTextBinding;
        // The list binds straight to the shared job collection. SelectedIndex is later used as an
        // index into this same collection, so the order shown must match the collection's order.
        this.lvBackupJobs.DataContext           = MainWindow.mJobs.mJobs;

        // Under the survival configuration the two columns are widened, the schedule button grid
        // is hidden and the remove button is moved to column 5.
        if (BackupConfig.Instance.ConfigSurvivalSoftware) {
          columnJobName.Width = 200;
          columnLastBackup.Width = 200;
          gridSchedule.Visibility = Visibility.Collapsed;
          Grid.SetColumn(gridRemoveJob, 5);
        }

        // Runs after the layout changes above, so any failure during loading is logged by
        // Initialize itself rather than by the constructor.
        Initialize();
      }
      catch (Exception exception)
      {
        MainWindow.mAppLog.LogError("CtrlBackupJobList: Exception=" + exception.Message);
      }
    }

    /// <summary>
    /// Loads devices before jobs, then converts job items once both are in memory, so the
    /// conversion can see the loaded devices. EmptyJobList is computed from mVisibleJobCount, while
    /// ProfessionalJobExists uses the raw mJobs.Count.
    /// </summary>
    public void Initialize()
    {
      try
      {
        // These static flags configure the shared directory selector before any job dialog opens
        // from this list.
        DirectorySelectorController.mPublicJobBrowser = true;
        DirectorySelectorController.mFullTree = true;
        DirectorySelectorController.mIsTabs = true;
        // The activation grid is shown only for a trial that is not covered by a site license.
        if (SoftwareTrial.IsTrial && !SiteLicenseConfig.Instance.SiteLicenseEnabled)
          mMainWin.gridActivate.Visibility = Visibility.Visible;
        mMainWin.devices._devices = mMainWin.devices.LoadDevices(false, true, false);
        BackupJobRepository.Instance.LoadBackupJobs();
        mMainWin.devices.ConvertJobItemsFromStringsToLetters();
        EmptyJobList = (MainWindow.mJobs.mVisibleJobCount == 0);
        if (MainWindow.mJobs.mCurrentJob != null) {
          MainWindow.mJobs.mCurrentJob.IsJobSelected = true;
        }
        ProfessionalJobExists = MainWindow.mBackupConfig.ConfigProfessionalSoftware && MainWindow.mJobs.mJobs.Count > 0;
        // On an installation run with the express configuration and no jobs, the add dialog opens
        // by itself. BeginInvoke at ApplicationIdle puts this off until the dispatcher has no
        // other work, so the main window is up first. btnAdd_Click never reads its arguments, so
        // passing nulls is fine.
        if (MainWindow.ArgsIsInstallation && MainWindow.mBackupConfig.ConfigExpressSoftware && MainWindow.mJobs.mJobs.Count == 0)
        {
          Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new ThreadStart(() => {
            btnAdd_Click(null, null);
          })); 
        }
      }
      catch (Exception exception)
      {
        MainWindow.mAppLog.LogError("CtrlBackupJobList::Initialize Exception=" + exception.Message);
      }
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      lvBackupJobs.Focus(); // if not set the keyboard input doesn't work because somewhere in the logic it was losing focus
    }

    /// <summary>
    /// A dependency property, so XAML bindings on the grids update as soon as it is set. It
    /// defaults to false, is set from mVisibleJobCount in Initialize, and becomes true when all
    /// visible jobs are removed.
    /// </summary>
    public static readonly DependencyProperty EmptyJobListProperty =
      DependencyProperty.Register("EmptyJobList", typeof(bool), typeof(CtrlBackupJobList), new PropertyMetadata(false));
    public bool EmptyJobList {
      get => (bool)GetValue(EmptyJobListProperty);
      set => SetValue(EmptyJobListProperty, value);
    }

    /// <summary>
    /// True only under the professional configuration with at least one job. It is set to false
    /// after any removal under that configuration.
    /// </summary>
    public static readonly DependencyProperty ProfessionalJobExistsProperty =
      DependencyProperty.Register("ProfessionalJobExists", typeof(bool), typeof(CtrlBackupJobList), new PropertyMetadata(false));
    public bool ProfessionalJobExists {
      get => (bool)GetValue(ProfessionalJobExistsProperty);
      set => SetValue(ProfessionalJobExistsProperty, value);
    }

    #region ListView Event Handlers

    public FlashingCaption mFlashingTextBinding = new FlashingCaption();

    /// <summary>
    /// Maps the selected row to a job by position. A SelectedIndex of -1, including the case where
    /// btnAdd_Click calls this after a cancelled dialog, only logs. Casting a null JobId to Guid
    /// throws and is logged, which leaves mCurrentJob already set but mCurrentJobGuid unchanged.
    /// </summary>
    private void lvBackupJobs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (lvBackupJobs.SelectedIndex != -1)
      {
        try
        {
          MainWindow.mJobs.mCurrentJob     = MainWindow.mJobs.mJobs[lvBackupJobs.SelectedIndex];
          MainWindow.mJobs.mCurrentJobGuid = (Guid)MainWindow.mJobs.mCurrentJob.JobId;
        }
        catch (Exception exception)
        {
          MainWindow.mAppLog.LogError("lvBackupJobs_SelectionChanged: Exception error=" + exception.Message);
        }
      }
      else
        MainWindow.mAppLog.LogError("lvBackupJobs_SelectionChanged: Null job encountered");
    }

    private void chkOnShutdown_Checked(object sender, RoutedEventArgs e)
    {
      // The job comes from the DataContext of the element that raised the event, so the checkbox's
      // row is used rather than the selected row. The job is marked selected, saved with
      // FlushJobChanges, and the list is rebound to show the change.
      BackupJobs   currentJob = (BackupJobs)((FrameworkElement)e.OriginalSource).DataContext;
      currentJob.IsJobSelected           = true;
      currentJob.IsShutdownOnComplete    = true;
      currentJob.FlushJobChanges();
      lvBackupJobs.DataContext = null;
      lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
    }

    private void chkOnShutdown_Unchecked(object sender, RoutedEventArgs e)
    {
      BackupJobs   currentJob = (BackupJobs)((FrameworkElement)e.OriginalSource).DataContext;
      currentJob.IsJobSelected = true;
      currentJob.IsShutdownOnComplete = false;
      currentJob.FlushJobChanges();
      lvBackupJobs.DataContext = null;
      lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
    }

    private void chkMonitor_Checked(object sender, RoutedEventArgs e)
    {
      // The monitor handlers also call ServerUpdateWatcher after saving, so the watcher update
      // goes out only after the new IsBackupMonitoring value is saved.
      BackupJobs currentJob = (BackupJobs)((FrameworkElement)e.OriginalSource).DataContext;
      currentJob.IsJobSelected        = true;
      currentJob.IsBackupMonitoring   = true;
      currentJob.FlushJobChanges();
      currentJob.ServerUpdateWatcher();
      lvBackupJobs.DataContext = null;
      lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
    }

    private void chkMonitor_Unchecked(object sender, RoutedEventArgs e)
    {
      BackupJobs   currentJob = (BackupJobs)((FrameworkElement)e.OriginalSource).DataContext;
      currentJob.IsJobSelected      = true;
      currentJob.IsBackupMonitoring = false;
      currentJob.FlushJobChanges();
      currentJob.ServerUpdateWatcher();
      lvBackupJobs.DataContext = null;
      lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
    }

    #endregion

    #region Button Click Handlers

    /// <summary>
    /// Static, so other classes can read the current mode without a reference to this control. Edit
    /// sets mEdit to true, while add and a non-zero launch set it to false. mSchedule is set only
    /// by btnSchedule_Click.
    /// </summary>
    public static bool mEdit     = false;
    public static bool mSchedule = false;
    /// <summary>
    /// Set to true only when the launcher exits with a non-zero code. Edit, add and schedule clear
    /// it.
    /// </summary>
    public bool        mLaunchBackup;

    private void btnEdit_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        mMainWin.devices.LoadDevices(false, true, false);
        // A VHD system job is matched to its device by VhdHost, and any other job by
        // TargetSignature.
        bool IsVhd = MainWindow.mJobs.mCurrentJob?.IsVhdSystemBackup ?? false;
        Devices device = null;
        string targetSignature = IsVhd ? MainWindow.mJobs.mCurrentJob.VhdHost : MainWindow.mJobs.mCurrentJob.TargetSignature;
        // TryGetValue leaves device null when the signature is unknown, which skips the drive
        // shadow removal.
        mMainWin.devices?.mDeviceSigLookup.TryGetValue(targetSignature, out device);
        // For a protected target device, a DriveShadow message carrying "/L 0 /D" and the device
        // signature goes to the service. The signature is stored in the VHD or system field, and
        // the job's ransomware protection flag goes into mRpOnAfterEdit.
        if (device?.IsDeviceProtected == true) {
          MessageStruct msg_SaveJobFile = new MessageStruct { id = MessageFlag.DriveShadow, message = "/L 0 /D " + device.DeviceSignature };
          MainWindow.mServicePipe.SendMessage(msg_SaveJobFile);
          MainWindow.mAppLog.LogText("chkRansome_Unchecked: Remove Drive Shadow: " + device.AlternateId);
          if (IsVhd) {
            MainWindow.mVhdRpOffForEdit = device.DeviceSignature;
          } else {
            MainWindow.mSysRpOffForEdit = device.DeviceSignature;
          }
        }
        MainWindow.mRpOnAfterEdit = MainWindow.mJobs.mCurrentJob.IsRansomwareProtection;
      } catch (Exception exception) {
        MainWindow.mAppLog.LogError("MainWindow: Drive Shadow removal exception error=" + exception.Message);
      }
      if (mBackupConfig.ConfigSurvivalSoftware) {
        mMainWin.tbDemo.HorizontalAlignment = HorizontalAlignment.Left;
      }
      FlushJobNameChanges();

      mEdit        = true; 
      mLaunchBackup = false;          
      
      if (MainWindow.mJobs.mCurrentJob != null)
      {
        bool? result = false;
        // System jobs are edited on pages of the main window. Only other jobs open the modal
        // BackupJobBrowser, with its static mReset and mIsEdit set before it is shown.
        if (MainWindow.mJobs.mCurrentJob.IsSystemBackup) {
          if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup) {
            mMainWin.DisplayUiPage(UiPage.VhdManagerPage);
          } else {
            mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
          }
        } else {
          Mouse.OverrideCursor = Cursors.Wait;
          Dialogs.BackupJobBrowser.mReset  = true;
          Dialogs.BackupJobBrowser.mIsEdit = true;

          // ShowDialog blocks until the browser closes. A true result means the edited job is
          // rebound, selected and sent to the server.
          result = Dialogs.BackupJobBrowser.Inst.ShowDialog();
          Mouse.OverrideCursor = null;
          if (result == true) {
            lvBackupJobs.DataContext = null;
            lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
            MainWindow.mJobs.mCurrentJob.IsJobSelected=true;
            MainWindow.mJobs.mCurrentJob.ServerUpdateJob(true);
          }
          // A Result of 2 launches a backup right away. The launch is checked separately from the
          // dialog's true/false outcome.
          if (Dialogs.BackupJobBrowser.Inst.Result == 2) {
            DeviceList driveList = new DeviceList(false, MainWindow.mAppLog);
            // A fresh DeviceList is read for the current connection state. The indexer result is
            // checked for null because the target may not be listed.
            DeviceList.BackupDevice tgr= driveList[MainWindow.mJobs.mCurrentJob.TargetSignature];
            // A connected target, or a target signature equal to the literal here, starts the
            // incremental launch at once. Any other target goes through the full btnLaunch_Click
            // path.
            if ((tgr != null && tgr.IsDeviceConnected) || MainWindow.mJobs.mCurrentJob.TargetSignature == "0x87654321") {
              mMainWin.LaunchIncrementalBackup(true);
            } else {
              btnLaunch_Click(null,null);
            }
          }
          // The schedule turned on for a job with none goes to the scheduler page, as for a new job.
          else if (result == true && Dialogs.BackupJobBrowser.Inst.tsSchedule.IsChecked == true && !MainWindow.mJobs.mCurrentJob.IsScheduledBackup)
            btnSchedule_Click(null, null);
          lvBackupJobs.Focus();
        }
      }
      else
        MainWindow.mAppLog.LogError("btnEdit_Click: Null job encountered");
    }
  
    /// <summary>
    /// Clearing mCurrentJob tells the job dialog that a new job is being made. If the dialog does
    /// not set it, the first job in the collection is used after a successful save.
    /// </summary>
    private void btnAdd_Click(object sender, RoutedEventArgs e)
    {
      if (mBackupConfig.ConfigSurvivalSoftware)  {
        mMainWin.tbDemo.HorizontalAlignment = HorizontalAlignment.Left;
      }
      FlushJobNameChanges();

      bool? result = false;
      mEdit        = false;
      mLaunchBackup = false;
      MainWindow.ArgsIsLoadJobEditor = true;

      MainWindow.mJobs.mCurrentJob = null;   // Used to notify new/old job

      // Outside the express configuration, the install page is shown instead of the dialog until
      // both system jobs exist.
      if (!BackupJobRepository.Inst.BothSystemJobsExist && !MainWindow.mBackupConfig.ConfigExpressSoftware)
        mMainWin.DisplayUiPage(UiPage.InstallPage);
      else 
      {
        Mouse.OverrideCursor = Cursors.Wait;
        Dialogs.BackupJobBrowser.mIsEdit  = false;
        Dialogs.BackupJobBrowser.mReset   = true;
        
        result = Dialogs.BackupJobBrowser.Inst.ShowDialog();
        Mouse.OverrideCursor = null;
        if (result == true)
        {
          lvBackupJobs.DataContext = null;
          lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
          EmptyJobList             = false;
          // The dialog can leave mCurrentJob null, so the job at index 0 is taken before it is
          // saved, sent to the server and selected.
          if (MainWindow.mJobs.mCurrentJob == null)
             MainWindow.mJobs.mCurrentJob = MainWindow.mJobs[0];

          MainWindow.mJobs.mCurrentJob.FlushJobChanges();
          MainWindow.mJobs.mCurrentJob.ServerUpdateJob(true);
          MainWindow.mJobs.mCurrentJob.IsJobSelected=true;
          lvBackupJobs.Focus();
          if (Dialogs.BackupJobBrowser.Inst.Result == 2) {
            mMainWin.LaunchIncrementalBackup(true);
          }

        }
        else  // User canceled out, reset for next time
          lvBackupJobs_SelectionChanged(null, null);
      }
    }

    /// <summary>
    /// mSchedule is set before the trial check, so it stays true even when the trial popup returns
    /// early.
    /// </summary>
    private void btnSchedule_Click(object sender, RoutedEventArgs e)
    {
      mSchedule = true;
      if (SoftwareTrial.IsTrial)
      {
        PopupDialog pDlg = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.Trial_UnavailOptions, false);
        pDlg.ShowDialog();
        return;
      }

      FlushJobNameChanges();
      mLaunchBackup = false;
      
      Mouse.OverrideCursor = Cursors.Wait;
      mMainWin.DisplayUiPage(UiPage.SchedulerPage);
      MainWindowBindingSettings.Instance.IsDoneButton = 1;
      // Dispatcher.Invoke at Send priority runs the rebinding at once on the UI thread, before the
      // wait cursor is cleared.
      Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate {
        lvBackupJobs.DataContext = null;
        lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
      }));
      Mouse.OverrideCursor = null;
    }

    private void btnRemove_Click(object sender, RoutedEventArgs e)
    {
      if (MainWindow.mJobs.mCurrentJob != null)
      {

        // The job name replaces the "@" in the confirmation text. On "no", only the cursor is
        // reset further down.
        PopupDialog pDlg = new PopupDialog(SkinSettingsAccess.ProductName, AppStrings.JobManager_Remove.Replace("@", MainWindow.mJobs.mCurrentJob.JobName), true);
        bool? isYes = pDlg.ShowDialog();
        if (isYes == true)
        {
          // Removing a system job only clears the matching repository flag. Data jobs may also
          // have their backup folders purged.
          if (MainWindow.mJobs.mCurrentJob.IsSystemBackup)
          {
            if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
              BackupJobRepository.Inst.OnlyVhdSystemJobsExists = false;
            else
              BackupJobRepository.Inst.OnlyCloneSystemJobsExists = false;
          } else {
            try {
              // The version database is opened with the job id as a ShortGuid string, while the
              // purge message below sends the same id as a full Guid string.
              SqlItemQueue.SQLiteFileVersions fileVersions = new SqlItemQueue.SQLiteFileVersions(((ShortGuid)MainWindow.mJobs.mCurrentJob.JobId).ToString(), false,MainWindow.mAppLog );
              List<string> VersionPaths = fileVersions.GetVersionFolders();
              if (VersionPaths.Count > 0) {
                string msg = "Do you want to delete the following backup paths\r\nassociated with this backup job?\r\n\r\n";
                // Only the first three version paths are listed. With five paths, for example, the
                // prompt shows three and then a line with "...".
                int i = 0;
                foreach (string item in VersionPaths) {
                  i++;
                  msg += item + "\r\n";
                  if (i >= 3) {
                    msg += "...\r\n";
                    break;
                  }
                }
                msg += "\r\nTHIS WILL PERMANANTLY DELETE YOUR BACKUP DATA!";
                PopupDialog PurgeBackupsDlg = new PopupDialog(SkinSettingsAccess.ProductName, msg, true);
                isYes = PurgeBackupsDlg.ShowDialog();
                if (isYes == true) {
                  MessageStruct msg_Delete = new MessageStruct { id = MessageFlag.PurgeDataBackupFolders, message = "/GUID " + ((Guid)MainWindow.mJobs.mCurrentJob.JobId).ToString() };
                  MainWindow.mServicePipe.SendMessage(msg_Delete);
                  MainWindow.mAppLog.LogText("btnRemove_Click=PurgeDataBackupFolders");
                }
              }
            } catch (Exception exception) {
              MainWindow.mAppLog.LogError("btnRemove_Click: Exception error removing databse path=" + exception.Message);
            }
          }
          Mouse.OverrideCursor = Cursors.Wait;
          // Retain backup guid for notification, then blow job away
          Guid tmpGuid = MainWindow.mJobs.mCurrentJobGuid;
          // The job is removed from storage, then from the bound collection, and the visible count
          // is lowered, in that order. mCurrentJob still refers to the removed job afterwards.
          MainWindow.mJobs.mCurrentJob.RemoveJob();
          MainWindow.mJobs.mJobs.Remove(MainWindow.mJobs.mCurrentJob);
          MainWindow.mJobs.mVisibleJobCount--;

          // if there are no other backup servies they can return to express mode
          if (MainWindow.mBackupConfig.ConfigProfessionalSoftware) {
            ProfessionalJobExists = false;
          }

          if (MainWindow.mJobs.mVisibleJobCount == 0)
          {
            EmptyJobList = true;
            gridSchedule.IsEnabled = false;
          }
          else
            EmptyJobList = false;

          Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate ()
            {
                lvBackupJobs.DataContext = null;
                lvBackupJobs.DataContext = MainWindow.mJobs.mJobs;
                // mCurrentJob has not been reassigned, so this server update is sent for the job
                // that was just removed.
                MainWindow.mJobs.mCurrentJob.ServerUpdateJob(false, true);
                bool setFirst = false;
                // First Job will become selected.
                foreach (BackupJobs job in BackupJobRepository.Inst) {
                  if (!setFirst) {
                    job.IsJobSelected = true;
                    break;
                  }
                }
                lvBackupJobs.Focus();
            }));
          // sync jobLists with server
          Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate () {
            // Sends CreateSchedule with the saved GUID and "/R". The saved GUID is needed because
            // the job object has been removed by now.
            MessageStruct msg_UpdateSchedule = new MessageStruct { id = MessageFlag.CreateSchedule, message = "/GUID " + tmpGuid.ToString() + " /R" };
            MainWindow.mServicePipe.SendMessage(msg_UpdateSchedule);
            MainWindow.mAppLog.LogText("btnRemove_Click=CreateSchedule");
          }));
        }
        // Runs on both the yes and no paths, so the wait cursor set during removal is always
        // cleared.
        Mouse.OverrideCursor = null;
      }
      else
        MainWindow.mAppLog.LogError("btnRemove_Click: Null job encountered");
    }

    public void btnLaunch_Click(object sender, RoutedEventArgs e)
    {
      if (MainWindow.mJobs.mCurrentJob != null)
      {
        FlushJobNameChanges();
        if (mBackupConfig.ConfigSurvivalSoftware) {
          mMainWin.tbDemo.HorizontalAlignment = HorizontalAlignment.Left;
          mMainWin.DisplayUiPage(UiPage.BootTargetPage);
        } else {
          // An adorner over MainDock and the disabled InstallBackupGrid block input until the
          // launcher exits. Both are undone in the dispatcher callback below.
          mMainWin.mAdroner.ExcludeItemParent = mMainWin.MainDock;
          AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Add(mMainWin.mAdroner);
          InstallBackupGrid.IsEnabled=false;
          try {
            // An unknown target signature makes the dictionary indexer throw, and the target
            // device pointer is used instead.
            mMainWin.mDevice = mMainWin.devices.mDeviceSigLookup[MainWindow.mJobs.mCurrentJob.TargetSignature];
          } catch (Exception) {
            mMainWin.mDevice = mMainWin.devices.mTargetDevicePtr;
          }
          // The launcher runs on a worker thread so that WaitForExit does not block the UI. The
          // job GUID is read when the thread runs.
          Thread daThread = new Thread(new ThreadStart(() =>
          {
            Process startBackup = new Process();
            startBackup.StartInfo.FileName = "ScheduleLauncher.exe";
            startBackup.StartInfo.Arguments = "/GUID " + MainWindow.mJobs.mCurrentJobGuid.ToString() + " /LAUNCHEDBYSETTINGS";
            startBackup.StartInfo.WorkingDirectory = Environment.CurrentDirectory;

            try {
              startBackup.Start();
              startBackup.WaitForExit();
            } catch (Exception exception) {
              // A launcher that can't start leaves no exit code; the overlay is still removed below.
              MainWindow.mAppLog.LogError("btnLaunch_Click: Exception error=" + exception.Message);
              startBackup = null;
            }

            // Invoke moves back onto the UI thread, because the adorner and controls may only be
            // touched there. An exit code of 0, or a failed start, only restores the UI.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate ()
            {
              AdornerLayer.GetAdornerLayer(mMainWin.MainDock).Remove(mMainWin.mAdroner);
              InstallBackupGrid.IsEnabled=true;
              
              if (startBackup != null && startBackup.ExitCode != 0)
              {
                mLaunchBackup = true;
                mEdit = false;
                // A non-zero code selects the next page. VHD jobs go to the VHD manager. System
                // jobs whose code IsFullBackup accepts follow the site license flags. All others
                // start an incremental launch.
                if (MainWindow.mJobs.mCurrentJob.IsVhdSystemBackup)
                  mMainWin.DisplayUiPage(UiPage.VhdManagerPage);
                else if (MainWindow.mJobs.mCurrentJob.IsSystemBackup && BackupConfig.IsFullBackup(startBackup.ExitCode))
                {
                  MainWindow.mAppLog.LogText("btnLaunch_Click: Launching a Full-System Backup");
                  // Order of checks: if target selection is allowed, the boot target page is
                  // shown. Otherwise options allowed leads to launch options, an extra drive
                  // allowed leads to the system data page, and the formatter page is the fallback.
                  if (!SiteLicenseConfig.Instance.AllowTargetDuringInstall)
                  {
                    if (SiteLicenseConfig.Instance.AllowOptionsDuringInstall)
                      mMainWin.DisplayUiPage(UiPage.LaunchOptionsPage);
                    else if (SiteLicenseConfig.Instance.AllowExtraDriveDuringInstall)
                      mMainWin.DisplayUiPage(UiPage.SysDataBackupPage);
                    else
                      mMainWin.DisplayUiPage(UiPage.FormatterPage);
                  }
                  else
                    mMainWin.DisplayUiPage(UiPage.BootTargetPage);
                }
                else
                {
                  // Will we want to purge the version paths after the backup.
                  if (!MainWindow.mJobs.mCurrentJob.IsSystemBackup)
                    MainWindow.ArgsIsPurgeVersions = BackupConfig.IsPurgeVersions(startBackup.ExitCode);

                  // The job's shutdown-on-complete flag is copied to the main window before the
                  // launch, which is also told from the exit code whether it is a full backup.
                  mMainWin.mShutdownStatus = MainWindow.mJobs.mCurrentJob.IsShutdownOnComplete;
                  mMainWin.LaunchIncrementalBackup(BackupConfig.IsFullBackup(startBackup.ExitCode));
                  MainWindow.mAppLog.LogText("btnLaunch_Click: Launching an Incremental Backup");
                }
              }
            }));
          }));

          daThread.Start();
        }
      }
      else
        MainWindow.mAppLog.LogError("btnLaunch_Click: Null job encountered");
    }

    #endregion

    #region Editable-Content Event Handlers

    private void OnKeyPress(object sender, KeyEventArgs e)
    {
      // Copies the text box's text into the job name on each key event, and only in memory.
      // FlushJobNameChanges saves it, and edit, add, schedule and launch call that first.
      BackupJobs job = ((FrameworkElement)e.OriginalSource).DataContext as BackupJobs;
      job.JobName = ((TextBox)sender).Text;
    }

    /// <summary>
    /// Delegates to the repository, which saves the job names edited in the list.
    /// </summary>
    public void FlushJobNameChanges()
    {
      BackupJobRepository.Instance.FlushJobNames();
    }

    #endregion

    /// <summary>
    /// A double-click takes the same path as the edit button, including the drive shadow step and
    /// the dialog.
    /// </summary>
    private void lvBackupJobs_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
      btnEdit_Click(sender, e);
    }

    #region XAML Mapped

    /// <summary>
    /// A static reference to the configuration singleton, assigned when the type initializes. The
    /// edit, add and launch handlers read ConfigSurvivalSoftware from it.
    /// </summary>
    public static BackupConfig mBackupConfig = BackupConfig.Instance;

    #endregion
  }
}
