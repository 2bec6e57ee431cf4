/*
 * Loads the backup job list from the job XML file into an observable collection held by a lazily
 * created singleton, and tracks which system-image jobs exist. LoadBackupJobs holds a named global
 * lock while it reads, resets the counters and flags, then walks the job elements in order. It
 * skips duplicate or empty system jobs by marking them in the document, and parses each remaining
 * job's schedule triggers and items. The system flags it sets feed the four existence properties,
 * and the document is written back only when a job was marked.
 */
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using RestoreData.Model;
using BackupSettings.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace RestoreData.DataAccess
{
    public class BackupJobRepository
    {
        /// <summary>
        /// Taken from the main window only when the singleton is first created; it stays null if no
        /// main window exists at that moment.
        /// </summary>
        private static Logging mAppLog;

        /// <summary>
        /// Set by LoadBackupJobs only for a clone system job whose initial backup is complete; an
        /// incomplete one leaves it false, so later clone jobs are not treated as duplicates.
        /// </summary>
        private bool mIsSystemJobCreated = false;
        /// <summary>
        /// Same rule as the clone flag, for VHD system jobs.
        /// </summary>
        private bool mIsSystemVhdJobCreated = false;

        /// <summary>
        /// A loaded job whose id equals this becomes mCurrentJob.
        /// </summary>
        public Guid mCurrentJobGuid = Guid.Empty;
        public BackupJobs mCurrentJob;

        /// <summary>
        /// Reset and rebuilt together with mJobs, and raised only when a job is added, so it equals
        /// mJobs.Count after a load.
        /// </summary>
        public int mVisibleJobCount;
        /// <summary>
        /// Stays -1 until a system job is loaded; LoadBackupJobs does not reset it.
        /// </summary>
        public int mSystemJobIndex = -1;
        public int mSystemVhdJobIndex = -1;

        /// <summary>
        /// Created fresh by each LoadBackupJobs that finds the file; null before that, so
        /// enumeration and indexing need a load first.
        /// </summary>
        public ObservableCollection<BackupJobs> mJobs;
        public static BackupJobRepository Inst;

        public bool NoSystemJobsExist
        {
            get { return !mIsSystemJobCreated && !mIsSystemVhdJobCreated; }
        }

        public bool BothSystemJobsExist
        {
            get { return mIsSystemJobCreated && mIsSystemVhdJobCreated; }
        }

        /// <summary>
        /// The getter needs the clone flag set and the VHD flag clear, but the setter writes only
        /// the clone flag, so setting true reads back true only when no completed VHD system job
        /// exists.
        /// </summary>
        public bool OnlyCloneSystemJobsExists
        {
            get { return mIsSystemJobCreated && !mIsSystemVhdJobCreated; }
            set { mIsSystemJobCreated = value; }
        }

        /// <summary>
        /// The setter writes only the VHD flag, mirroring the clone property.
        /// </summary>
        public bool OnlyVhdSystemJobsExists
        {
            get { return !mIsSystemJobCreated && mIsSystemVhdJobCreated; }
            set { mIsSystemVhdJobCreated = value; }
        }

        /// <summary>
        /// Creates the instance on first access and takes the main window's log on that first
        /// access only.
        /// </summary>
        public static BackupJobRepository Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new BackupJobRepository();
  
                    if (MainWindow.Instance != null)
                        mAppLog = MainWindow.Instance.mAppLog;
                }

                return Inst;
            }
        }

        /// <summary>
        /// A public GetEnumerator lets foreach run over the repository directly, yielding jobs in
        /// load order.
        /// </summary>
        public IEnumerator<BackupJobs> GetEnumerator()
        {
            foreach (var job in mJobs)
              yield return job;
        }

        public BackupJobs this[int i]
        {
            get
            {
               return mJobs[i];
            }
        }

        public void LoadBackupJobs(DeviceRepository devices)
        {
            // The lock is held for the whole read and for the write-back in finally.
            using (new SingleGlobalInstance("BackupJobs", 3000))
            {
                var doc = new XmlDocument();
                // Set when a job is marked skipped in the document; only then does the finally
                // block save the file.
                bool flush = false;

                // A missing file returns before anything is reset, so mJobs, counts and flags keep
                // the values of any earlier load.
                if (!Alphaleonis.Win32.Filesystem.File.Exists(Logging.GetBackupJobsPath()))
                {
                    mAppLog.LogText("LoadBackupJobs: No BackupJobs.XML file found");
                    return;
                }

                // The first job that survives parsing gets IsJobSelected.
                var firstJob = false;
                mVisibleJobCount = 0;
                mIsSystemJobCreated = false;
                mIsSystemVhdJobCreated = false;

                try
                {
                    mJobs = new ObservableCollection<BackupJobs>();
                    doc.Load(Logging.GetBackupJobsPath());
                    XmlElement root = doc.DocumentElement;
                    // jobcount drives the loop instead of counting job elements, so it must match
                    // the number of consecutive job siblings.
                    UInt32 jobCount = System.Convert.ToUInt32(root["jobcount"].InnerXml);

                    XmlNode job = root["job"];

                    if (jobCount > 0)
                    {
                        // get each job
                        for (uint i = 0 ; i < jobCount ; i++)
                        {
                            // Advancing sits outside the inner try: if jobcount exceeds the real
                            // jobs, job becomes null, the inner try fails once, and the next
                            // NextSibling throws to the outer catch, ending the load with the jobs
                            // read so far.
                            if (i != 0)
                            { 
                                job = job.NextSibling;
                            }

                            BackupJobs xjob = null;

                            try
                            {
                                // remove duplicate system jobs
                                var jobType = (BackupConfig.JobScheduleType)Convert.ToUInt32(job["schedule"]["type"].InnerText, 16);

                                // A job is a duplicate only if it has exactly one of CloneSystem
                                // or VhdSystem and an earlier job of that kind already completed
                                // its initial backup; a job with both flags never matches here.
                                if ((mIsSystemJobCreated && (jobType & BackupConfig.JobScheduleType.CloneSystem) == BackupConfig.JobScheduleType.CloneSystem &&
                                                           (jobType & BackupConfig.JobScheduleType.VhdSystem) != BackupConfig.JobScheduleType.VhdSystem) ||
                                    (mIsSystemVhdJobCreated && (jobType & BackupConfig.JobScheduleType.VhdSystem) == BackupConfig.JobScheduleType.VhdSystem &&
                                                               (jobType & BackupConfig.JobScheduleType.CloneSystem) != BackupConfig.JobScheduleType.CloneSystem))
                                {
                                    // The job stays in the file with initialbackup set to -1 and
                                    // is left out of mJobs; the mark is saved in the finally
                                    // block.
                                    job["initialbackup"].InnerText = "-1";
                                    flush = true;
                                    continue;
                                }

                                // remove clone system jobs with zero items
                                else if (job["itemcount"].InnerText == "0" &&
                                        (jobType & BackupConfig.JobScheduleType.CloneSystem) == BackupConfig.JobScheduleType.CloneSystem)
                                {
                                    job["initialbackup"].InnerText = "-1";
                                    flush = true;
                                    continue;
                                }
                                else
                                {
                                    xjob = BackupJobs.CreateJob(job["name"].InnerText,
                                                         job["id"].InnerText,
                                                         job["initialbackup"].InnerText,
                                                         job["lastbackup"].InnerText == string.Empty ? " " : job["lastbackup"].InnerText,
                                                         job["itemcount"].InnerText,
                                                         job["sysexcludecount"].InnerText,
                                                         job["dataexcludecount"].InnerText,
                                                         job["sourcesignature"].InnerText,
                                                         job["targetsignature"].InnerText,
                                                         job["vhdsignature"].InnerText);

                                    xjob.Schedule = new BackupSchedule();
                                    XmlNode schedule = job["schedule"];
                                    xjob.Schedule.name = schedule["name"].InnerText;
                                    xjob.Schedule.type = (BackupConfig.JobScheduleType)Convert.ToUInt32(schedule["type"].InnerText, 16);
                                    // Trigger slots are 0 for daily, 1 to 7 for weekdays and 8 to
                                    // 38 for month days 1 to 31; triggerCount counts filled slots,
                                    // not the highest index.
                                    xjob.Schedule.triggers = new int[39];
                                    xjob.Schedule.triggerCount = 0;

                                    // load the job triggers
                                    if (schedule.SelectSingleNode("daily") != null)
                                    {
                                        // Times are read as hh:mm text: Remove(2,3) keeps the
                                        // first two characters and Remove(0,3) drops the first
                                        // three, so "07:30" gives hh 7 and mm 30, packed as (7 <<
                                        // 8) + 30 = 1822.
                                        UInt16 hh = Convert.ToUInt16(schedule["daily"].InnerText.Remove(2, 3));
                                        UInt16 mm = Convert.ToUInt16(schedule["daily"].InnerText.Remove(0, 3));

                                        xjob.Schedule.triggers[0] = (int)hh << 8;
                                        xjob.Schedule.triggers[0] += (int)mm;
                                        xjob.Schedule.triggerCount += 1;
                                    }

                                    // Each weekday value 1 to 7 maps to its element name via
                                    // GetDayOfWeek and to the trigger slot with the same number.
                                    for (var index = (BackupConfig.JobScheduleDayOfWeek)1; index <= (BackupConfig.JobScheduleDayOfWeek)7; index++)
                                    {
                                        if (schedule.SelectSingleNode(BackupConfig.GetDayOfWeek(index)) != null)
                                        {
                                            UInt16 hh = Convert.ToUInt16(schedule[BackupConfig.GetDayOfWeek(index)].InnerText.Remove(2, 3));
                                            UInt16 mm = Convert.ToUInt16(schedule[BackupConfig.GetDayOfWeek(index)].InnerText.Remove(0, 3));

                                            xjob.Schedule.triggers[(int)index] = (int)hh << 8;
                                            xjob.Schedule.triggers[(int)index] += (int)mm;
                                            xjob.Schedule.triggerCount += 1;
                                        }
                                    }

                                    for (int index = 1; index <= 31; index++)
                                    {
                                        if (schedule.SelectSingleNode("day" + index.ToString()) != null)
                                        {
                                            UInt16 hh = Convert.ToUInt16(schedule["day" + index.ToString()].InnerText.Remove(2, 3));
                                            UInt16 mm = Convert.ToUInt16(schedule["day" + index.ToString()].InnerText.Remove(0, 3));

                                            // Month day n goes in slot n + 7, so day 1 is slot 8
                                            // and day 31 is slot 38, the last slot.
                                            xjob.Schedule.triggers[index + 7] = (int)hh << 8;
                                            xjob.Schedule.triggers[index + 7] += (int)mm;
                                            xjob.Schedule.triggerCount += 1;
                                        }
                                    }

                                    // load the job items
                                    string folder = string.Empty;
                                    // itemcount is parsed as decimal, unlike the hex schedule
                                    // type; items are walked from the first item element by
                                    // NextSibling, so they must be consecutive.
                                    var itemCount = Convert.ToUInt32(job["itemcount"].InnerText, 10);
                                    xjob.JobItems = new List<BackupJobItem>();

                                    // get each job item
                                    XmlNode jobitem = job["item"];

                                    for (uint j = 0 ; j < itemCount ; j++)
                                    {
                                        if (j != 0)
                                        {
                                            jobitem = jobitem.NextSibling;
                                        }
 
                                        // i is the job's position in the file, counting skipped
                                        // jobs, so it can differ from the job's index in mJobs.
                                        xjob.JobItems.Add(BackupJobItem.CreateJobItem(jobitem["source"].InnerText, jobitem["destin"].InnerText, j, i));

                                        // save unique drive targets list
                                        if (!xjob.IsCloudBackup)
                                        {
                                            // System backups keep the whole destination as the
                                            // target; others cut it at the last backslash, e.g.
                                            // "E:\Backup\Docs" gives "E:\Backup". A destination
                                            // with no backslash makes Remove throw, and the job is
                                            // dropped by the catch below.
                                            folder = xjob.IsSystemBackup ? jobitem["destin"].InnerText : jobitem["destin"].InnerText.Remove(jobitem["destin"].InnerText.LastIndexOf('\\'));
                                            if (!xjob.mUniqueTargets.Contains(folder))
                                                xjob.mUniqueTargets.Add(folder);
                                        }
                                    }       
                                }
                            }

                            catch (Exception ex)
                            {
                                // A failed job is logged and left out of mJobs and
                                // mVisibleJobCount, and sets no system index or flag.
                                mAppLog.LogError("LoadBackupJobs: Backup job exception error: " + ex.Message);
                                continue;
                            }

                            // Tested before IsSystemBackup so a VHD system job is not also
                            // recorded as a clone system job.
                            if (xjob.IsVhdSystemBackup)
                            {
                                // The index the job takes in mJobs when it is added
                                // below (skipped jobs are not added).
                                mSystemVhdJobIndex = mJobs.Count;

                                // Only a completed initial backup sets the flag that marks later
                                // duplicates and feeds the existence properties.
                                if (xjob.IsInitialBackupComplete)
                                    mIsSystemVhdJobCreated = true;
                            }
                            else if (xjob.IsSystemBackup)
                            {
                                mSystemJobIndex = mJobs.Count;

                                if (xjob.IsInitialBackupComplete)
                                    mIsSystemJobCreated = true;
                            }

                            if (!firstJob)
                            {
                                xjob.IsJobSelected = true;
                                firstJob = true;
                            }

                            // if the last selected job match then save it
                            if (xjob.JobId == mCurrentJobGuid)
                                mCurrentJob = xjob;

                            // add to visible job list
                            mJobs.Add(xjob);
                            mVisibleJobCount++;
                        }
                    }
                }

                catch (Exception e)
                {
                    // Ends the whole load; jobs added before the failure stay in mJobs.
                    mAppLog.LogError("LoadBackupJobs: Exception error: " + e.Message);
                }
                finally
                {
                    // Runs even after an exception, so jobs marked before a failure are still
                    // saved.
                    if (flush)
                        doc.Save(Logging.GetBackupJobsPath());
                } 
            }
        }
    }
}
