/*
 * Keeps the in-memory list of backup jobs in step with the backup jobs XML file, through one
 * lazily created shared instance. LoadBackupJobs rebuilds mJobs from that file. For each job it
 * parses the schedule into a trigger array and the items into unique targets, and it records which
 * jobs are the clone and VHD system jobs; values it corrects are written back to the file.
 * RemoveUnusedJobs drops job records that have no schedule type, or that are clone jobs with no
 * initial backup, and tells the service about each one; it then realigns the backup flags in the
 * device list file. FlushJobNames writes names edited in mJobs back to the file, and
 * CreateSystemJob appends a new system job and reloads the list. Each file access is wrapped in a
 * SingleGlobalInstance named "BackupJobs" with 3000 as its second argument.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using BackupUtilities;

using Alphaleonis.Win32.Filesystem;

namespace BackupSettings.DataAccess
{
    using Model;

    public class BackupJobRepository
    {
        /// <summary>
        /// Id of the job that LoadBackupJobs hands back as mCurrentJob after a reload;
        /// CreateSystemJob sets it to the new job's id before reloading.
        /// </summary>
        public Guid mCurrentJobGuid = Guid.Empty;
        /// <summary>
        /// Position in mJobs of the clone system job, or -1. LoadBackupJobs does not reset it, so
        /// after a reload without such a job it keeps its earlier value.
        /// </summary>
        public int mSystemJobIndex = -1;

        private static Logging mAppLog;
        /// <summary>
        /// Set only for a clone or VHD system job whose initial backup is complete. LoadBackupJobs
        /// clears both flags before reading and uses them to skip a second job of the same kind.
        /// </summary>
        private bool mIsSystemJobCreated = false;
        private bool mIsSystemVhdJobCreated = false;

        /// <summary>
        /// Backing field for Instance; mAppLog is only assigned when Instance creates the object.
        /// </summary>
        public static BackupJobRepository Inst = null;
        public BackupJobs mCurrentJob = null;
        public int mSystemVhdJobIndex = -1;
        /// <summary>
        /// Number of jobs added to mJobs by the last LoadBackupJobs; skipped and failed jobs are
        /// not counted.
        /// </summary>
        public int mVisibleJobCount = 0;

        /// <summary>
        /// Replaced by a new collection on each LoadBackupJobs that finds the file and null until
        /// then, so the enumerator and the indexer need a prior load.
        /// </summary>
        public ObservableCollection<BackupJobs> mJobs = null;

        // Used to prevent the creation of more system backup jobs until it is Finalized
        public bool NoSystemJobsExist { get { return (!mIsSystemJobCreated && !mIsSystemVhdJobCreated); } }
        /// <summary>
        /// True only when both the clone and VHD system jobs have a completed initial backup.
        /// </summary>
        public bool BothSystemJobsExist { get { return (mIsSystemJobCreated && mIsSystemVhdJobCreated); } }
        /// <summary>
        /// The setter writes only the clone flag, so after setting true the getter still returns
        /// false while the VHD flag is set; the VHD setter below works the same way.
        /// </summary>
        public bool OnlyCloneSystemJobsExists { get { return (mIsSystemJobCreated && !mIsSystemVhdJobCreated); } set { mIsSystemJobCreated = value; } }
        public bool OnlyVhdSystemJobsExists { get { return (mIsSystemVhdJobCreated && !mIsSystemJobCreated); } set { mIsSystemVhdJobCreated = value; } }

        /// <summary>
        /// Creates the single repository on first access and takes the application log from
        /// MainWindow at that moment.
        /// </summary>
        public static BackupJobRepository Instance
        {
            get
            {
                if (Inst == null)
                {
                    Inst = new BackupJobRepository();
                    mAppLog = MainWindow.mAppLog;
                }
                return Inst;
            }
        }

        /// <summary>
        /// Lets callers use foreach over the repository; it walks the current mJobs, so it depends
        /// on LoadBackupJobs having created that collection.
        /// </summary>
        public System.Collections.Generic.IEnumerator<BackupJobs> GetEnumerator()
        {
            foreach (var item in mJobs)
            {
                yield return item;
            }
        }

        public BackupJobs this[int i]
        {
            get { return mJobs[i]; }
        }

        public void LoadBackupJobs()
        {
            // The using block holds the "BackupJobs" instance for the whole read and for the save
            // in the finally block.
            using (var mutex = new SingleGlobalInstance("BackupJobs", 3000))
            {
                XmlDocument xDoc = new XmlDocument();
                String bootPath = Logging.GetBackupJobsPath();
                bool updateRequired = false;

                // Without a file the method returns before resetting anything, so mJobs, the
                // counters and the system flags keep their previous values.
                if (!System.IO.File.Exists(bootPath))
                {
                    mAppLog.LogText("LoadBackupJobs: No BackupJobs.XML file found");
                    return;
                }

                bool firstTime = false;
                mVisibleJobCount = 0;

                // Establish if system job has been created or not
                mIsSystemJobCreated = false;
                mIsSystemVhdJobCreated = false;

                try
                {
                    // Instantiate new Observable Collection of Backup Jobs
                    mJobs = new ObservableCollection<BackupJobs>();

                    // mJobs is already a new empty collection at this point, so a load failure
                    // leaves the list empty rather than holding the previous jobs.
                    xDoc.Load(Logging.GetBackupJobsPath());
                    XmlElement root = xDoc.DocumentElement;
                    // jobcount drives the loop below, and the jobs are reached by following
                    // NextSibling from the first job element, so the count and the run of sibling
                    // elements must agree.
                    UInt32 jobCount = Convert.ToUInt32(root["jobcount"].InnerXml);

                    // Iterate through each backup job from the config file
                    XmlNode job = root["job"];
                    if (jobCount > 0)
                    {
                        for (UInt32 i = 0; i < jobCount; i++)
                        {
                            // The first pass uses the first job element and each later pass steps
                            // to the next sibling. Because the step sits at the top of the loop,
                            // it also happens after a job is skipped by continue.
                            if (i != 0)
                            {
                                job = job.NextSibling;
                            }

                            // setup the device properties: drive, brand, etc.
                            BackupJobs item = null;
                            try
                            {
                                // The schedule type is stored as hex. A clone-only type seen after
                                // a completed clone system job, or a VHD-only type seen after a
                                // completed VHD system job, marks a duplicate system job.
                                BackupConfig.JobScheduleType schedType = (BackupConfig.JobScheduleType)Convert.ToUInt32(job["schedule"]["type"].InnerText, 16);
                                if ((mIsSystemJobCreated && ((schedType & BackupConfig.JobScheduleType.SystemClone) == BackupConfig.JobScheduleType.SystemClone) && ((schedType & BackupConfig.JobScheduleType.VhdRetain) != BackupConfig.JobScheduleType.VhdRetain)) ||
                                    (mIsSystemVhdJobCreated && ((schedType & BackupConfig.JobScheduleType.VhdRetain) == BackupConfig.JobScheduleType.VhdRetain) && ((schedType & BackupConfig.JobScheduleType.SystemClone) != BackupConfig.JobScheduleType.SystemClone)))
                                {
                                    // Kill initial backup, this should not occur but ensure we don't lose our jobs
                                    job["initialbackup"].InnerText = "-1";
                                    // The duplicate is left out of mJobs, and its initialbackup of
                                    // -1 stays in the document, which the finally block saves.
                                    updateRequired = true;
                                    continue;
                                }

                                // An empty lastbackup is passed on as a single space.
                                item = BackupJobs.CreateJob(
                                    job["name"].InnerText,
                                    job["id"].InnerText,
                                    job["initialbackup"].InnerText,
                                    job["lastbackup"].InnerText == String.Empty ? " " : job["lastbackup"].InnerText,
                                    job["itemcount"].InnerText,
                                    job["sysexcludecount"].InnerText,
                                    job["dataexcludecount"].InnerText,
                                    job["sourcesignature"].InnerText,
                                    job["targetsignature"].InnerText,
                                    job["vhdsignature"].InnerText);

                                item.Schedule = new BackupSchedule();
                                XmlNode schedule = job["schedule"];
                                item.Schedule.name = schedule["name"].InnerText;
                                item.Schedule.type = (BackupConfig.JobScheduleType)Convert.ToUInt32(schedule["type"].InnerText, 16);
                                item.Schedule.fullBackupMask = Convert.ToUInt64(schedule["fullbackupmask"].InnerText, 16);

                                // Index 0 holds the daily trigger and the indices given by the
                                // day-of-week enum hold the weekly triggers. Indices 8 to 38 hold
                                // days 1 to 31 of the month, and triggerCount counts the filled
                                // entries.
                                item.Schedule.triggers = new int[39]; // 7 * (0xDDDDHHLL) + 31 * (0xDDDDHHLL) 
                                item.Schedule.triggerCount = 0;

                                if (schedule.SelectSingleNode("daily") != null)
                                {
                                    // The value is split into its first two characters and
                                    // everything after the third. For "08:30", Remove(2, 3) gives
                                    // "08" and Remove(0, 3) gives "30", so the trigger is (8 << 8)
                                    // + 30 = 2078.
                                    var dayTime = Convert.ToUInt16(schedule["daily"].InnerText.Remove(2, 3));
                                    var dayEvent = Convert.ToUInt16(schedule["daily"].InnerText.Remove(0, 3));
                                    item.Schedule.triggers[0] = (dayTime << 8) + dayEvent;
                                    item.Schedule.triggerCount++;
                                }

                                // Each weekday element found is stored at the index equal to that
                                // day's enum value, using the same two-part encoding as the daily
                                // trigger.
                                for (BackupConfig.JobScheduleDayOfWeek j = BackupConfig.JobScheduleDayOfWeek.Sunday; j <= BackupConfig.JobScheduleDayOfWeek.Saturday; j++)
                                {
                                    if (schedule.SelectSingleNode(BackupConfig.GetDayOfWeek(j)) != null)
                                    {
                                        var dayTime = Convert.ToUInt16(schedule[BackupConfig.GetDayOfWeek(j)].InnerText.Remove(2, 3));
                                        var dayEvent = Convert.ToUInt16(schedule[BackupConfig.GetDayOfWeek(j)].InnerText.Remove(0, 3));
                                        item.Schedule.triggers[(int)j] = (dayTime << 8) + dayEvent;
                                        item.Schedule.triggerCount++;
                                    }
                                }

                                // Month day j goes to index j + 7, so day 1 lands at 8 and day 31
                                // at 38, the last slot of the array.
                                for (int j = 1; j <= 31; j++)
                                {
                                    if (schedule.SelectSingleNode("day" + j.ToString()) != null)
                                    {
                                        var dayTime = Convert.ToUInt16(schedule["day" + j.ToString()].InnerText.Remove(2, 3));
                                        var dayEvent = Convert.ToUInt16(schedule["day" + j.ToString()].InnerText.Remove(0, 3));
                                        item.Schedule.triggers[j + 7] = (dayTime << 8) + dayEvent;
                                        item.Schedule.triggerCount++;
                                    }
                                }

                                String uniqueTarget = String.Empty;
                                // itemcount is parsed here in base 10 and sets how many item
                                // elements are read, as siblings starting at the first item
                                // element.
                                UInt32 targetCount = Convert.ToUInt32(job["itemcount"].InnerText, 10);
                                item.JobItems = new List<BackupJobItem>();

                                // Iterate through each job item
                                XmlNode jobItem = job["item"];
                                for (UInt32 j = 0; j < targetCount; j++)
                                {
                                    if (j != 0)
                                    {
                                        jobItem = jobItem.NextSibling;
                                    }

                                    // Each item gets its index within the job and the job's
                                    // position in the file, i, which differs from its position in
                                    // mJobs once a job has been skipped.
                                    item.JobItems.Add(BackupJobItem.CreateJobItem(jobItem["source"].InnerText, jobItem["destin"].InnerText, j, i));

                                    // A non-cloud job whose target signature is still "0" takes
                                    // the first item's target path up to its last dash, e.g.
                                    // "ABCD-1" gives "ABCD", and the value is also written into
                                    // the document for saving. A path with no dash makes Substring
                                    // throw, and the catch below then drops the job.
                                    if (j == 0 && !item.IsCloudBackup && item.TargetSignature == "0")
                                    {
                                        int dashIndex = item.JobItems[0].TargetPath.LastIndexOf("-");
                                        item.TargetSignature = item.JobItems[0].TargetPath.Substring(0, dashIndex);
                                        job["targetsignature"].InnerText = item.TargetSignature;
                                        updateRequired = true;
                                    }

                                    // Build list of unique targets
                                    if (item.IsSystemBackup)
                                    {
                                        // System jobs key on the whole destination.
                                        uniqueTarget = jobItem["destin"].InnerText;
                                    }
                                    else if (item.IsCloudBackup)
                                    {
                                        // cloud drive letter is what we use as the drive key
                                        uniqueTarget = jobItem["source"].InnerText.Substring(0, 3);
                                    }
                                    else
                                    {
                                        // Strip off "\Data-YY-MM-DD" so we can add unique selections
                                        uniqueTarget = jobItem["destin"].InnerText.Remove(jobItem["destin"].InnerText.LastIndexOf('\\'));
                                    }

                                    // Only keys not already present are added, so items sharing a
                                    // target give one entry; e.g. "E:\Backup\Data-1" and
                                    // "E:\Backup\Data-2" both yield "E:\Backup".
                                    if (!item.mUniqueTargets.Contains(uniqueTarget))
                                    {
                                        item.mUniqueTargets.Add(uniqueTarget);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A job that fails to parse is logged and left out, and loading
                                // goes on with the next job element.
                                mAppLog.LogError("LoadBackupJobs: Backup job exception error: " + e.Message);
                                continue;
                            }

                            // Indicate which Job is the system job so we can control its creation
                            if (item.IsVhdSystemBackup)
                            {
                                // The job's index in mJobs, where it is added below (not its
                                // position in the file, which differs once a job is skipped).
                                mSystemVhdJobIndex = mJobs.Count;
                                // The flag is set only once the initial backup is complete, so an
                                // unfinished system job does not cause later jobs of its kind to
                                // be skipped.
                                if (item.IsInitialBackupComplete)
                                    mIsSystemVhdJobCreated = true;
                            }
                            else if (item.IsSystemBackup)
                            {
                                // Reached only when the VHD test above failed; the index is taken
                                // before the Add below, as for the VHD job.
                                mSystemJobIndex = mJobs.Count;
                                if (item.IsInitialBackupComplete)
                                    mIsSystemJobCreated = true;
                            }

                            // Setup UI elements in Main - must be done with the job append
                            if (!firstTime)
                            {
                                // The first job actually added, not necessarily the first in the
                                // file, is marked as selected.
                                item.IsJobSelected = true;
                                firstTime = true;
                            }

                            // Setup Current Job guid
                            if (item.JobId == mCurrentJobGuid)
                            {
                                // resetup the current job
                                mCurrentJob = item;
                            }

                            // A job is added only after all of its parsing succeeded. If no added
                            // job matches mCurrentJobGuid, mCurrentJob keeps the object it held
                            // before.
                            mJobs.Add(item);
                            mVisibleJobCount++;
                        }
                    }
                }
                catch (Exception e)
                {
                    mAppLog.LogError("LoadBackupJobs: Exception error: " + e.Message);
                }
                finally
                {
                    // Runs even after an exception, so corrections made to the document before the
                    // failure are still saved.
                    if (updateRequired)
                    {
                        xDoc.Save(Logging.GetBackupJobsPath());
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the jobs file with a document holding only a backupjobs root and a jobcount of
        /// 0, which is the element every reader in this class starts from.
        /// </summary>
        private void InitializeJobListXml()
        {
            using (var mutex = new SingleGlobalInstance("BackupJobs", 3000))
            {
                try
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = "  ";
                    String path = Logging.GetBackupJobsPath();

                    // System.IO.File.Delete does not throw for a missing file, so this works
                    // whether or not the file exists.
                    System.IO.File.Delete(path);

                    using (XmlWriter writer = XmlWriter.Create(path, settings))
                    {
                        try
                        {
                            writer.WriteStartElement("backupjobs");
                            writer.WriteElementString("jobcount", "0");
                            writer.WriteEndElement();
                            writer.Flush();
                            mAppLog.LogText("InitializeJobListXml: Successfully initialize backup job list.");
                        }
                        catch (Exception e)
                        {
                            mAppLog.LogError("InitializeJobListXml: Write XML data exception error: " + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    mAppLog.LogError("InitializeJobListXml: Exception error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// 1. Remove job and items that have not completed their first backup
        /// 2. Remove job and items that do not have any type of schedule
        /// 3. Might be unnecessary but ensure that the max targetsignature is the one set in the vhdList.xml
        /// </summary>
        public void RemoveUnusedJobs()
        {
            XmlDocument xDoc = null;
            XmlElement root;
            XmlNode jobNode = null;
            String CloneVolumeSignature = String.Empty;
            String VhdVolumeSignature = String.Empty;

            // A missing jobs file is first created empty, so the load below finds a jobcount of 0
            // and no jobs.
            if (!Alphaleonis.Win32.Filesystem.File.Exists(Logging.GetBackupJobsPath()))
            {
                InitializeJobListXml();
            }

            // Vhd list may hold different signature - Get that first
            var mutex = new SingleGlobalInstance("BackupJobs", 3000);

            // The instance was created without using, so the finally block disposes it; the same
            // variable is reused for the device list phase.
            try
            {
                xDoc = new XmlDocument();
                xDoc.Load(Logging.GetBackupJobsPath());
                root = xDoc.DocumentElement;

                // jobcount is read here only so it can be decremented and written back for each
                // removed job.
                int jobCount = Convert.ToInt32(root["jobcount"].InnerText, 10);
                jobNode = root["job"];
                while (jobNode != null)
                {
                    UInt32 schedType = Convert.ToUInt32(jobNode["schedule"]["type"].InnerText, 16);
                    // Faulty records are removed below and never serve as a signature source for
                    // the device list phase.
                    bool isFaulty = schedType == 0 || (jobNode["initialbackup"].InnerText == "0" && ((schedType & (UInt32)BackupConfig.JobScheduleType.SystemClone) == (UInt32)BackupConfig.JobScheduleType.SystemClone));
                    // When several valid jobs qualify, the last one in the file wins. A job with
                    // both the VhdRetain and SystemClone bits counts only as the VHD signature
                    // source.
                    if (!isFaulty && (schedType & (UInt32)BackupConfig.JobScheduleType.VhdRetain) == (UInt32)BackupConfig.JobScheduleType.VhdRetain)
                    {
                        VhdVolumeSignature = jobNode["targetsignature"].InnerText;
                    }
                    else if (!isFaulty && (schedType & (UInt32)BackupConfig.JobScheduleType.SystemClone) == (UInt32)BackupConfig.JobScheduleType.SystemClone)
                    {
                        CloneVolumeSignature = jobNode["targetsignature"].InnerText;
                    }

                    // Remove Faulty backup job records
                    if (isFaulty)
                    {
                        // Remove any problematic job
                        XmlNode temp = jobNode.NextSibling;

                        // Remove job and update sibling
                        jobNode.ParentNode.RemoveChild(jobNode);
                        // The removed node keeps its own children, so its id can still be read
                        // after RemoveChild.
                        string jobId = jobNode["id"].InnerText;
                        // temp was captured before removal because a detached node has no next
                        // sibling.
                        jobNode = temp;

                        // Update job count                        
                        XmlElement jobCountElement = root["jobcount"];
                        // The count drops by one per removed job, e.g. 3 with one faulty job
                        // becomes 2, and the file is saved straight after each removal.
                        jobCountElement.InnerText = (--jobCount).ToString();

                        // Save changes
                        xDoc.Save(Logging.GetBackupJobsPath());

                        // Finally tell Service we need to purge and update this extension list
                        var item = new PipeServer.MessageStruct();
                        // The service gets one delete request per removed job, carrying that job's
                        // id.
                        item.id = PipeServer.MessageFlag.FM9_DeleteBackupJob;
                        item.message = "/PURGE /GUID " + jobId;
                        mAppLog.LogText("RemoveUnusedJobs: SendMessage=UpdateBackupJobsFromExtList");
                        MainWindow.mServicePipe.SendMessage(item);

                        continue;
                    }
                    else
                    {
                        jobNode = jobNode.NextSibling;
                    }
                }
            }
            catch (Exception e)
            {
                mAppLog.LogError("RemoveUnusedJobs: Exception error: " + e.Message);
            }
            finally
            {
                // Disposed here so that the device list phase can create its own instance.
                if (mutex != null) ((IDisposable)mutex).Dispose();
            }

            // Sync drive with signatures in job information, no point if first item not setup
            // Compare job signature items to the deviceList.xml and adjustments are made to "backup" list
            // signature values 0 and 0x12345678 are initial values
            if (CloneVolumeSignature != String.Empty && CloneVolumeSignature != "0" && CloneVolumeSignature != "0x12345678")
            {
                // Runs only with a meaningful clone signature and uses the same "BackupJobs" name
                // for its lock.
                mutex = new SingleGlobalInstance("BackupJobs", 3000);
                try
                {
                    if (Alphaleonis.Win32.Filesystem.File.Exists(Logging.GetDeviceListPath()))
                    {
                        xDoc = new XmlDocument();
                        xDoc.Load(Logging.GetDeviceListPath());
                        root = xDoc.DocumentElement;
                        XmlNode node = root["device"];
                        while (node != null)
                        {
                            // A device flagged for backup whose signature matches neither the
                            // clone nor the VHD job is cleared, and an unflagged device matching
                            // the clone signature is flagged. E.g. with clone "A" and VHD "B",
                            // devices A(0), B(1), C(1) end as A(1), B(1), C(0).
                            if (node["backup"].InnerText == "1" && node["signature"].InnerText != CloneVolumeSignature && node["signature"].InnerText != VhdVolumeSignature)
                            {
                                // Disable backup disk that matches job but does not match the stored signature
                                node["backup"].InnerText = "0";
                                mAppLog.LogText("RemoveUnusedJobs: Incorrect Backup drive set -> " + node["signature"].InnerText);
                            }
                            else if (node["backup"].InnerText == "0" && node["signature"].InnerText == CloneVolumeSignature)
                            {
                                // We have a situation where clone is not enabled but the device list still has the drive setup - enable
                                node["backup"].InnerText = "1";
                                mAppLog.LogText("RemoveUnusedJobs: Correct Backup drive reset -> " + node["signature"].InnerText);
                            }
                            node = node.NextSibling;
                        }
                        // The device list is saved even when no device changed.
                        xDoc.Save(Logging.GetDeviceListPath());
                    }
                }
                catch (Exception e)
                {
                    mAppLog.LogError("RemoveUnusedJobs: Exception Error=" + e.Message);
                }
                finally
                {
                    if (mutex != null) ((IDisposable)mutex).Dispose();
                }
            }
        }

        /// <summary>
        /// Iterate through the job observable and flush the names to the xml file
        /// </summary>
        public void FlushJobNames()
        {
            XmlDocument xDoc;
            XmlNode node;

            if (!Alphaleonis.Win32.Filesystem.File.Exists(Logging.GetBackupJobsPath()))
            {
                InitializeJobListXml();
            }

            using (var mutex = new SingleGlobalInstance("BackupJobs", 3000))
            {
                try
                {
                    xDoc = new XmlDocument();
                    xDoc.Load(Logging.GetBackupJobsPath());
                    XmlElement root = xDoc.DocumentElement;

                    node = root["job"];
                    while (node != null)
                    {
                        Guid nodeId;
                        // Nodes whose id is not a GUID are left as they are; a matching job's name
                        // overwrites the stored one only when the two differ.
                        if (Guid.TryParse(node["id"].InnerText, out nodeId))
                        {
                            foreach (var listJob in mJobs)
                            {
                                if (listJob.JobId == nodeId && node["name"].InnerText != listJob.JobName)
                                {
                                    node["name"].InnerText = listJob.JobName;
                                }
                            }
                        }
                        node = node.NextSibling;
                    }

                    // The whole document is written back even when no name changed.
                    xDoc.Save(Logging.GetBackupJobsPath());
                }
                catch (Exception e)
                {
                    mAppLog.LogError("FlushJobNames: Exception error: " + e.Message);
                }
            }
        }

        public void CreateSystemJob(string vhdHost)
        {
            CreateSystemJob();
            // mCurrentJob here is the job reloaded from the file when the reload found the new id,
            // otherwise the object built in CreateSystemJob.
            mCurrentJob.VhdSignature = vhdHost;
        }

        /// <summary>
        /// Gets called when clone and/or vhd backup selected 
        /// </summary>
        public void CreateSystemJob()
        {
            // The job is built and appended first. mCurrentJobGuid is then set, so the reload in
            // LoadBackupJobs can replace mCurrentJob with the matching job read from the file.
            try
            {
                // Setup new job - (must be done first)
                mCurrentJob = new BackupJobs();
                MainWindow.mJobs.mCurrentJob.JobId = Guid.NewGuid();
                mCurrentJob.JobItems = new List<BackupJobItem>();
                mCurrentJob.Schedule = new BackupSchedule();
                mCurrentJob.Schedule.name = global::Shared.SkinSettingsAccess.ProductName + " - " + BackupSettings.Resources.AppStrings.App_BackupJob + " {" + MainWindow.mJobs.mCurrentJob.JobId.ToString() + "}";
                // Same 39-slot trigger layout as LoadBackupJobs, left all zero so the new job
                // starts with no triggers.
                mCurrentJob.Schedule.triggers = new int[39]; // 7 * (0xDDDDHHLL) + 31 * (0xDDDDHHLL) 
                mCurrentJob.BackupCreationStatus = -1;
                mCurrentJob.AppendNewJob();

                mCurrentJob.IsBackupMonitoring = true;
                mCurrentJob.IsSystemBackup = true;
                // With a site license enabled, the boot menu choice follows its OptionBootMenu;
                // otherwise it is on.
                mCurrentJob.IsCreateBootMenu = SiteLicenseConfig.Instance.SiteLicenseEnabled ? SiteLicenseConfig.Instance.OptionBootMenu : true;
                mCurrentJob.IsBootSafeMode = false;

                // Must setup job guid
                mCurrentJobGuid = mCurrentJob.JobId;

                // Append system job
                LoadBackupJobs();
            }
            catch (Exception e)
            {
                mAppLog.LogError("CreateSystemJob: Exception error: " + e.Message);
            }
        }
    }
}
