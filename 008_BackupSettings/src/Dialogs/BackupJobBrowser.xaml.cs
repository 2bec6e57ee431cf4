using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BackupUtilities;
using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Resources;
using BackupSettings.TreeBrowser;
using BackupSettings.TreeBrowser.Controllers;
using RestoreData.TreeBrowser.Controllers;

namespace BackupSettings.Dialogs
{
    /// <summary>
    /// The add/edit window of a data backup job. Each tab is one target of the job and holds the
    /// tree browser: the source folders, the files of the selected folder, the target list and
    /// the target's folders, talking to each other through the tab's Mediator table. OK (Result 1)
    /// or Back Up Now (Result 2) writes the job and leaves it in MainWindow.mJobs.mCurrentJob.
    /// </summary>
    public partial class BackupJobBrowser : Window
    {
        /// <summary>
        /// One tab of the browser and its controllers.
        /// </summary>
        public class JobTab : INotifyPropertyChanged
        {
            public DirectorySelectorController Source;
            public FileSelectorController Files;
            public TargetSelectorController Targets;
            public TargetRootController TargetTree;
            public TabItem Tab;

            private bool mIsTabSelected;
            public bool IsTabSelected
            {
                get { return mIsTabSelected; }
                set
                {
                    mIsTabSelected = value;
                    if (Tab != null)
                        Tab.IsSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsTabSelected"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>The open browser; null once it has closed.</summary>
        public static BackupJobBrowser mInst = null;
        /// <summary>The last browser built: callers read its Result and tsSchedule after it has closed.</summary>
        private static BackupJobBrowser mLast = null;
        public static bool mReset = false;
        public static bool mIsEdit = false;
        public static bool IsSourceItemsChecked = false;
        public static bool IsTargetRemovable = false;

        /// <summary>0 = cancelled, 1 = saved, 2 = saved and back up now.</summary>
        public int Result = 0;

        public List<JobTab> JobTabs = new List<JobTab>();

        private BackupJobs mJob = null;

        /// <summary>
        /// One shared browser. It is rebuilt on the next access after mReset is set to true, for
        /// the job in MainWindow.mJobs.mCurrentJob when mIsEdit is set, else for a new job.
        /// </summary>
        public static BackupJobBrowser Inst
        {
            get
            {
                if (mLast == null || mReset)
                {
                    mReset = false;
                    mLast = new BackupJobBrowser();
                }
                return mLast;
            }
        }

        public BackupJobBrowser()
        {
            // The controllers' handlers reach the browser through Inst while it is being built.
            mInst = mLast = this;
            InitializeComponent();
            Title = global::Shared.SkinSettingsAccess.ProductName + " - " + AppStrings.App_BackupJob;
            try
            {
                Owner = Application.Current.MainWindow;
            }
            catch (Exception) { }
            if (MainWindow.mBackupConfig.ConfigCloningSoftware && global::Shared.SkinSettingsAccess.IsPelbedorUi)
            {
                btnOK.Style = FindResource("PELBEDORButtonStyle") as Style;
                btnBackup.Style = FindResource("PELBEDORButtonStyle") as Style;
            }
            Closed += BackupJobBrowser_Closed;

            Result = 0;
            IsSourceItemsChecked = false;
            IsTargetRemovable = false;

            // Every tab gets a fresh Mediator table, starting from the first.
            Mediator.Clean();
            DirectorySelectorController.mPublicJobBrowser = true;

            mJob = mIsEdit ? MainWindow.mJobs.mCurrentJob : null;
            if (mJob != null)
            {
                tbxJobName.Text = mJob.JobName;
                tsSchedule.IsChecked = mJob.IsScheduledBackup;
                tsRealtime.IsChecked = mJob.IsRealTimeBackup;
                foreach (string target in mJob.mUniqueTargets)
                {
                    AddTab(target);
                }
            }
            if (JobTabs.Count == 0)
            {
                tbxJobName.Text = mJob != null ? mJob.JobName : AppStrings.App_BackupJob + " " + (MainWindow.mJobs.mVisibleJobCount + 1).ToString();
                AddTab(AppStrings.App_Backup);
            }

            // Real-time backup watches the file types of the extension list: turning it on lets the
            // user pick them.
            tsRealtime.Checked += (s, e) =>
            {
                try
                {
                    new RealtimeExtensionList { Owner = this }.PromptUserForExtensions();
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("BackupJobBrowser: Extension list error=" + ex.Message);
                }
            };

            btnOK.DataContext = IsSourceItemsChecked;
            btnBackup.DataContext = IsSourceItemsChecked;

            if (mJob != null && mJob.mUniqueTargets.Count > 0)
            {
                // Checks the job's sources and selects its targets in each tab.
                new Mediator().PopulateBackupJobItems(mJob);
                IsSourceItemsChecked = mJob.JobItems != null && mJob.JobItems.Count > 0;
                btnOK.DataContext = IsSourceItemsChecked;
                btnBackup.DataContext = IsSourceItemsChecked;
            }
            else
            {
                // A new job starts on the first target.
                Mediator.SetCurrentInstance(0);
                JobTabs[0].Targets.MessageNotification("selectTargetDevice", 0);
            }
            JobTabs[0].IsTabSelected = true;
        }

        /// <summary>
        /// Builds one tab: the controllers register with the Mediator table that the source
        /// controller adds, so the source controller is made first.
        /// </summary>
        private void AddTab(string header)
        {
            JobTab jobTab = new JobTab();
            jobTab.Source = new DirectorySelectorController();
            jobTab.Files = new FileSelectorController();
            jobTab.Targets = new TargetSelectorController();
            jobTab.TargetTree = new TargetRootController();

            jobTab.Tab = new TabItem { Header = header, Content = new BackupJobTab(jobTab) };
            tcBackupItems.Items.Add(jobTab.Tab);
            JobTabs.Add(jobTab);
        }

        /// <summary>
        /// A device came or went: every tab refreshes its drive and target lists.
        /// </summary>
        public void BrowserUpdateDriveList()
        {
            for (int i = 0; i < Mediator.mMasterList.Count; i++)
            {
                if (!Mediator.mMasterList[i].ContainsKey("externalDeviceConnected"))
                    continue;
                Mediator.SetCurrentInstance(i);
                foreach (IColleague colleague in Mediator.mMasterList[i]["externalDeviceConnected"].ToArray())
                {
                    colleague.MessageNotification("externalDeviceConnected", null);
                }
            }
            Mediator.SetCurrentInstance(Math.Max(0, tcBackupItems.SelectedIndex));
        }

        /// <summary>
        /// Writes the job from the tabs: a new job is appended to the list and becomes the
        /// current job; an edited one is rewritten in place.
        /// </summary>
        private bool SaveJob()
        {
            try
            {
                if (mJob == null)
                {
                    BackupJobs job = new BackupJobs();
                    job.JobId = Guid.NewGuid();
                    job.JobItems = new List<BackupJobItem>();
                    job.Schedule = new BackupSchedule();
                    job.Schedule.name = global::Shared.SkinSettingsAccess.ProductName + " - " + AppStrings.App_BackupJob + " {" + job.JobId.ToString() + "}";
                    job.Schedule.triggers = new int[39];
                    job.Schedule.type |= BackupConfig.JobScheduleType.DATA;
                    job.BackupCreationStatus = -1;
                    job.JobName = tbxJobName.Text.Trim();
                    job.IsRealTimeBackup = tsRealtime.IsChecked == true;
                    new Mediator().RetrieveBackupItems(job);
                    if (job.JobItems.Count == 0)
                        return false;

                    job.AppendNewJob(finalize: false, netjob: job.JobItems[0].TargetPath.StartsWith(@"\\"));

                    // The reload brings the new job in as the current job.
                    MainWindow.mJobs.mCurrentJobGuid = job.JobId;
                    MainWindow.mJobs.LoadBackupJobs();
                    if (MainWindow.mJobs.mCurrentJob == null || MainWindow.mJobs.mCurrentJob.JobId != job.JobId)
                        MainWindow.mJobs.mCurrentJob = job;
                    MainWindow.mJobs.mCurrentJob.JobItems = job.JobItems;
                    MainWindow.mJobs.mCurrentJob.JobName = job.JobName;
                }
                else
                {
                    new Mediator().RetrieveBackupItems(mJob);
                    if (mJob.JobItems.Count == 0)
                        return false;
                    if (tbxJobName.Text.Trim() != string.Empty)
                        mJob.JobName = tbxJobName.Text.Trim();
                    mJob.IsRealTimeBackup = tsRealtime.IsChecked == true;
                    // The schedule turned off is removed, as the launch options page removes it; turned
                    // on for a job with none, the job list opens the scheduler page.
                    if (tsSchedule.IsChecked != true && mJob.IsScheduledBackup)
                    {
                        MainWindow.mServicePipe.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.MsgRemoveJobSchedule, message = "/GUID " + mJob.JobId.ToString() + " /R" });
                        MainWindow.mAppLog.LogText("BackupJobBrowser: SendMessage=CreateSchedule (remove)");
                        mJob.RemoveSchedule();
                    }
                    MainWindow.mJobs.mCurrentJob = mJob;
                }
                MainWindow.mJobs.mCurrentJob.FlushJobChanges();
                return true;
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("BackupJobBrowser: SaveJob error=" + ex.Message);
                return false;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (SaveJob())
            {
                Result = 1;
                DialogResult = true;
            }
        }

        private void btnBackup_Click(object sender, RoutedEventArgs e)
        {
            if (SaveJob())
            {
                Result = 2;
                DialogResult = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = 0;
            DialogResult = false;
        }

        private void BackupJobBrowser_Closed(object sender, EventArgs e)
        {
            // Closed: device changes no longer update it. Inst still returns it for its Result.
            mInst = null;
            DirectorySelectorController.mPublicJobBrowser = false;
        }
    }
}
