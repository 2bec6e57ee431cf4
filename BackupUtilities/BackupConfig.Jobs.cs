using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BackupUtilities
{
    /// <summary>
    /// The backup jobs, read from the jobs file (Logging.GetBackupJobsPath) that BackupSettings
    /// writes: a backupjobs root with jobcount and one job element per job (name, id,
    /// initialbackup, lastbackup, itemcount, sysexcludecount, dataexcludecount, sourcesignature,
    /// targetsignature, vhdsignature, schedule {name, type, fullbackupmask, triggercount}, one
    /// item {source, destin} per job item and an optional dataexclusions list).
    /// </summary>
    public partial class BackupConfig
    {
        // Schedule type bits, stored in the jobs file as "0x" plus 8 hex digits
        [Flags]
        public enum JobScheduleType : uint
        {
            DATA = 0x1,
            SYSTEM = 0x2,
            SystemClone = SYSTEM,
            CloneSystem = SYSTEM,
            VHD = 0x4,
            VhdSystem = VHD,
            VhdRetain = VHD,
            REALTIME = 0x8,
            CONNECT = 0x10,
            SHUTDWN = 0x20,
            BOOTMENU = 0x40,
            BOOTSAFE = 0x80,
            USBBOOT = 0x100,
            FULLSYS = 0x200,
            VHDPURGE = 0x400,
            RANSOMWARE = 0x800,
            EXTRADATA = 0x1000,
            MONITOR = 0x2000,
            CLOUD = 0x4000,
            CLOUDSYSTEM = 0x8000,
            CLOUDDATAONLY = 0x10000
        }

        /// <summary>
        /// The schedule of a job: its type bits, full backup mask and triggers (slot 0 daily, slots
        /// 1 to 7 the weekdays, slot n + 7 day n of the month).
        /// </summary>
        public class BackupSchedule
        {
            public JobScheduleType type;
            public ulong fullBackupMask;
            public int[] triggers = new int[39];

            public bool IsDataBackup { get { return (type & JobScheduleType.DATA) == JobScheduleType.DATA; } }
            public bool IsSystemBackup { get { return (type & JobScheduleType.SYSTEM) == JobScheduleType.SYSTEM; } }
            public bool IsVhdSystemBackup { get { return (type & JobScheduleType.VHD) == JobScheduleType.VHD; } }
            public bool IsRealTimeBackup { get { return (type & JobScheduleType.REALTIME) == JobScheduleType.REALTIME; } }
            public bool IsShutdownOnComplete { get { return (type & JobScheduleType.SHUTDWN) == JobScheduleType.SHUTDWN; } }
            public bool IsCreateBootMenu { get { return (type & JobScheduleType.BOOTMENU) == JobScheduleType.BOOTMENU; } }
            public bool IsBootSafeMode { get { return (type & JobScheduleType.BOOTSAFE) == JobScheduleType.BOOTSAFE; } }
            public bool IsUsbBoot { get { return (type & JobScheduleType.USBBOOT) == JobScheduleType.USBBOOT; } }
            public bool IsRansomwareProtection { get { return (type & JobScheduleType.RANSOMWARE) == JobScheduleType.RANSOMWARE; } }
            public bool IsExtraDataDrive { get { return (type & JobScheduleType.EXTRADATA) == JobScheduleType.EXTRADATA; } }
            public bool IsBackupMonitoring { get { return (type & JobScheduleType.MONITOR) == JobScheduleType.MONITOR; } }
        }

        /// <summary>
        /// One source item of a job. mDestPath holds the item's destin as stored: a drive path, or
        /// a device signature path that DeviceList turns into a drive letter.
        /// </summary>
        public class ItemData
        {
            public string mSourcePath;
            public string mDestPath;
            public int mItemNum;

            // The destination is a drive path (DeviceList gives a signature path its letter) or a network path
            public bool IsLetterAssignedToTarget
            {
                get { return mDestPath != null && ((mDestPath.Length > 2 && char.IsLetter(mDestPath[0]) && mDestPath[1] == ':') || mDestPath.StartsWith(@"\\")); }
            }
        }

        public delegate bool ExcludeLookupDelegate(string path, string exclusionFile);

        /// <summary>
        /// The exclusions of one folder: its file name patterns, "|" separated, in upper case.
        /// </summary>
        public class JobExcludeStruct
        {
            public string mExclusionFile;
            public ExcludeLookupDelegate mExcludeLookup = MatchExclusionFile;

            // True when the file name of path matches one of the patterns
            public static bool MatchExclusionFile(string path, string exclusionFile)
            {
                string name = path.TrimEnd('\\');
                name = name.Substring(name.LastIndexOf('\\') + 1).ToUpper();
                foreach (string pattern in exclusionFile.Split('|'))
                {
                    if (pattern.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Exclusions of a job, keyed by upper-case folder path with a trailing separator. The
        /// entry of a drive root holds patterns that apply to every file of the drive.
        /// </summary>
        public class JobExclusions
        {
            public Hashtable mExclusionsHash = new Hashtable();
            public JobExcludeStruct mJes { get; set; }

            public void AddExclusion(string exclusion)
            {
                // "C:\TEMP\" excludes the folder, "C:\DATA\*.TMP" the matching files of the folder
                exclusion = exclusion.Trim().ToUpper();
                int sep = exclusion.LastIndexOf('\\');
                if (sep == -1)
                {
                    return;
                }
                string folder = exclusion.Substring(0, sep + 1);
                string pattern = sep == exclusion.Length - 1 ? "*" : exclusion.Substring(sep + 1);
                JobExcludeStruct jes = mExclusionsHash[folder] as JobExcludeStruct;
                if (jes == null)
                {
                    mExclusionsHash[folder] = new JobExcludeStruct { mExclusionFile = pattern };
                }
                else
                {
                    jes.mExclusionFile += "|" + pattern;
                }
            }

            /// <summary>
            /// True when name, in the folder of fullPath, is excluded: the folder's entry excludes
            /// the whole folder or matches name. checkParents also tries every parent folder.
            /// When mJes is not set and the folder is a drive root, mJes takes its entry.
            /// </summary>
            public bool LookupExclusion(string name, string fullPath, bool checkParents, bool ignoreCase)
            {
                if (ignoreCase)
                {
                    name = name.ToUpper();
                    fullPath = fullPath.ToUpper();
                }
                string folder = fullPath.Substring(0, fullPath.LastIndexOf('\\') + 1);
                if (mJes == null && folder.Length == 3)
                {
                    mJes = mExclusionsHash[folder] as JobExcludeStruct;
                }
                // The folder's own entry: the whole folder, or name in it
                JobExcludeStruct jes = mExclusionsHash[folder] as JobExcludeStruct;
                if (jes != null && (jes.mExcludeLookup(folder + "*.*", jes.mExclusionFile) || jes.mExcludeLookup(name, jes.mExclusionFile)))
                {
                    return true;
                }
                // The parent folder's entry names this folder; a drive root's patterns apply to every file
                string child = folder;
                do
                {
                    folder = folder.Substring(0, folder.TrimEnd('\\').LastIndexOf('\\') + 1);
                    jes = mExclusionsHash[folder] as JobExcludeStruct;
                    if (jes != null && (jes.mExcludeLookup(folder + "*.*", jes.mExclusionFile) || jes.mExcludeLookup(child, jes.mExclusionFile) ||
                        (folder.Length == 3 && jes.mExcludeLookup(name, jes.mExclusionFile))))
                    {
                        return true;
                    }
                    child = folder;
                }
                while (checkParents && folder.Length > 3);
                return false;
            }
        }

        public partial class JobData
        {
            public Guid setGuid;
            public string JobName;
            public bool isInitialBackupComplete;
            public string sourceSigniture;
            public string targetSigniture;
            public string vhdSigniture;
            public BackupSchedule Schedule = new BackupSchedule();
            public uint numItems;
            public ItemData[] ItemArray = new ItemData[0];
            public JobExclusions Exclusions = new JobExclusions();
            // The jobs file holds no switch for this, so a system backup copies its desktop links
            public bool copyDesktopLinks = true;
        }

        private List<JobData> mBackupJobs = new List<JobData>();

        public JobData this[Guid jobGuid]
        {
            get { return mBackupJobs.Find(job => job.setGuid == jobGuid); }
        }

        public IEnumerable<JobData> GetBackupJobs()
        {
            return mBackupJobs.ToArray();
        }

        public IEnumerable<ItemData> GetBackupJobItems(Guid jobGuid)
        {
            JobData job = this[jobGuid];
            return job == null ? new ItemData[0] : job.ItemArray;
        }

        /// <summary>
        /// Reads the jobs file into memory; a job that can't be read is logged and left out.
        /// logJobs writes every job and item to the log.
        /// </summary>
        public void ReadBackupJobs(bool logJobs)
        {
            Logging log = new Logging(Logging.LogFile.Server);
            List<JobData> jobs = new List<JobData>();
            using (new SingleGlobalInstance("BackupJobs", 3000))
            {
                try
                {
                    if (File.Exists(Logging.GetBackupJobsPath()))
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.Load(Logging.GetBackupJobsPath());
                        foreach (XmlNode job in xDoc.DocumentElement.SelectNodes("job"))
                        {
                            try
                            {
                                JobData data = new JobData();
                                data.JobName = job["name"].InnerText;
                                data.setGuid = new Guid(job["id"].InnerText);
                                data.isInitialBackupComplete = Convert.ToInt32(job["initialbackup"].InnerText, 10) != 0;
                                data.sourceSigniture = job["sourcesignature"].InnerText;
                                data.targetSigniture = job["targetsignature"].InnerText;
                                data.vhdSigniture = job["vhdsignature"].InnerText;
                                data.Schedule.type = (JobScheduleType)Convert.ToUInt32(job["schedule"]["type"].InnerText, 16);
                                data.Schedule.fullBackupMask = Convert.ToUInt64(job["schedule"]["fullbackupmask"].InnerText, 16);
                                ReadScheduleTriggers(job["schedule"], data.Schedule);

                                List<ItemData> items = new List<ItemData>();
                                foreach (XmlNode item in job.SelectNodes("item"))
                                {
                                    items.Add(new ItemData
                                    {
                                        mSourcePath = item["source"].InnerText,
                                        mDestPath = item["destin"].InnerText,
                                        mItemNum = items.Count
                                    });
                                }
                                data.ItemArray = items.ToArray();
                                data.numItems = (uint)data.ItemArray.Length;

                                if (job["dataexclusions"] != null)
                                {
                                    foreach (XmlNode exclusion in job["dataexclusions"].ChildNodes)
                                    {
                                        data.Exclusions.AddExclusion(exclusion.InnerText);
                                    }
                                }

                                if (logJobs)
                                {
                                    log.LogText("ReadBackupJobs: Job " + data.setGuid.ToString() + " " + data.JobName + " type=0x" + ((uint)data.Schedule.type).ToString("X8") + " items=" + data.numItems.ToString());
                                    foreach (ItemData item in data.ItemArray)
                                    {
                                        log.LogText("ReadBackupJobs: Item #" + item.mItemNum.ToString() + " " + item.mSourcePath + " -> " + item.mDestPath);
                                    }
                                }
                                jobs.Add(data);
                            }
                            catch (Exception ex)
                            {
                                log.LogError("ReadBackupJobs: Backup job exception error=" + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogError("ReadBackupJobs: Exception error=" + ex.Message);
                }
            }
            mBackupJobs = jobs;
            if (File.Exists(Logging.GetSmallDriveExclusionsPath()))
            {
                AddSystemExclusions(false);
            }
            else if (mSystemExclusionsDirOnly != null)
            {
                AddSystemExclusions(mSystemExclusionsDirOnly.Value);
            }
        }

        // Read queue of the backup engine: buffer size in MB, buffers in the queue, on or off
        public int ConfigBackupReadQueueBufSize
        {
            get { return (int)GetUInt("BackupReadQueueBufSize", 16); }
            set { SetUInt("BackupReadQueueBufSize", (uint)value); }
        }

        public int ConfigBackupReadQueueLimit
        {
            get { return (int)GetUInt("backupqueuelimit", 8); }
            set { SetUInt("backupqueuelimit", (uint)value); }
        }

        public bool ConfigBackupReadQueueEnabled
        {
            get { return GetSetting("BackupReadQueueEnabled", "1") == "1"; }
            set { SetBool("BackupReadQueueEnabled", value); }
        }
    }
}
