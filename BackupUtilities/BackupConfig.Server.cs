using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using BackupUtilities.Shared;

namespace BackupUtilities
{
    /// <summary>
    /// The edition, device, BitLocker and boot settings the server reads and writes, and the
    /// job questions it asks of the jobs file.
    /// </summary>
    public partial class BackupConfig
    {
        public enum JobScheduleDayOfWeek
        {
            Sunday = 1,
            Sun = Sunday,
            Monday = 2,
            Mon = Monday,
            Tuesday = 3,
            Tue = Tuesday,
            Wednesday = 4,
            Wed = Wednesday,
            Thursday = 5,
            Thu = Thursday,
            Friday = 6,
            Fri = Friday,
            Saturday = 7,
            Sat = Saturday
        }

        public enum BitLockerStatus
        {
            NotAvailable = -1,
            NotFound = 0,
            Available,
            Enabled,
            ENABLED = Enabled,
            Locked = 0x08,      // bit3, as 008's encryption page reads and sets it
            LOCKED = Locked,
            VolumeLocked = Locked,
            EncryptedLocked = Locked,   // what GetDeviceStatus answers for a locked drive; its readers test Locked/LOCKED
            Unlocked = 0x04,    // bit2
            EncryptedUnlocked = Unlocked,   // and for a drive the user unlocks; 008 tests Unlocked
            EncryptedEncryptedNumeric = 0x03,   // one digit: 008 reads the flag after "<status> "
            NotEncrypted = 0x10,
            EncryptedReboot
        }

        /// <summary>
        /// The element of a weekday in a job's schedule ("sunday" ... "saturday").
        /// </summary>
        public static string GetDayOfWeek(JobScheduleDayOfWeek day)
        {
            return ((DayOfWeek)((int)day - 1)).ToString().ToLower();
        }

        /// <summary>
        /// Fills the triggers of a schedule element: "daily", the weekdays and "day1".."day31",
        /// each "HH:MM", stored as hour &lt;&lt; 8 | minute in slot 0, 1-7 and n + 7.
        /// </summary>
        public static void ReadScheduleTriggers(XmlNode schedule, BackupSchedule bs)
        {
            for (int slot = 0; slot < bs.triggers.Length; slot++)
            {
                string name = slot == 0 ? "daily" : slot <= 7 ? GetDayOfWeek((JobScheduleDayOfWeek)slot) : "day" + (slot - 7);
                if (schedule[name] != null)
                {
                    string time = schedule[name].InnerText;
                    bs.triggers[slot] = (Convert.ToInt32(time.Substring(0, 2)) << 8) + Convert.ToInt32(time.Substring(3, 2));
                }
            }
        }

        // Editions and modes of this installation
        public bool ConfigCloningSoftware { get { return GetBool("CloningSoftware"); } set { SetBool("CloningSoftware", value); } }
        public bool ConfigFlashInstallerSoftware { get { return GetBool("FlashInstallerSoftware"); } set { SetBool("FlashInstallerSoftware", value); } }
        public bool ConfigSecureBootSoftware { get { return GetBool("SecureBootSoftware"); } set { SetBool("SecureBootSoftware", value); } }
        public bool ConfigProfessionalSoftware { get { return GetBool("ProfessionalSoftware"); } set { SetBool("ProfessionalSoftware", value); } }
        public bool ConfigTransferPreactivated { get { return GetBool("TransferPreactivated"); } set { SetBool("TransferPreactivated", value); } }

        // Server options
        public bool ConfigMappedDriveAccess { get { return GetBool("MappedDriveAccess"); } set { SetBool("MappedDriveAccess", value); } }
        public bool ConfigVhdAccess { get { return GetBool("VhdAccess"); } set { SetBool("VhdAccess", value); } }
        public bool ConfigUsbBoot { get { return GetBool("UsbBoot"); } set { SetBool("UsbBoot", value); } }
        public bool ConfigVerbosity { get { return GetBool("Verbosity"); } set { SetBool("Verbosity", value); } }
        public bool ConfigLargeFileInc { get { return GetBool("LargeFileInc"); } set { SetBool("LargeFileInc", value); } }
        public uint ConfigSettings { get { return GetUInt("Settings"); } set { SetUInt("Settings", value); } }
        public ulong ConfigRealtimeMaxFileSize { get { return GetUInt("RealtimeMaxFileSizeMB", 1024) * 1024UL * 1024UL; } }
        public ulong ConfigRealtimeMinVolSize { get { return GetUInt("RealtimeMinVolSizeMB", 0) * 1024UL * 1024UL; } }

        // BitLocker state of the backup device, as the encryption engine last found it
        public BitLockerStatus ConfigBitLockerStatus { get { return (BitLockerStatus)(int)GetUInt("BitLockerStatus"); } set { SetUInt("BitLockerStatus", (uint)(int)value); } }
        public bool BitLockerLockOnCompletion { get { return GetBool("BitLockerLockOnCompletion"); } set { SetBool("BitLockerLockOnCompletion", value); } }

        // Installation and boot state
        public bool IsActivationCodeEntered { get { return GetBool("ActivationCodeEntered"); } set { SetBool("ActivationCodeEntered", value); } }
        public bool IsInstallationJustStarted { get { return !IsActivationCodeEntered; } }
        public bool IsBackupDriveBooted { get { return GetBool("BackupDriveBooted"); } set { SetBool("BackupDriveBooted", value); } }
        public bool IsBackupJobCreated { get { return GetBool("BackupJobCreated"); } set { SetBool("BackupJobCreated", value); } }
        public bool IsInitialBackupCompleted { get { return GetBool("InitialBackupCompleted"); } set { SetBool("InitialBackupCompleted", value); } }
        public string SecureInternalLetters { get { return GetSetting("SecureInternalLetters"); } set { SetSetting("SecureInternalLetters", value); } }
        public string StartupBootMenuItemId { get { return GetSetting("StartupBootMenuItemId"); } set { SetSetting("StartupBootMenuItemId", value); } }
        public string StartupBootMenuDevice { get { return GetSetting("StartupBootMenuDevice"); } set { SetSetting("StartupBootMenuDevice", value); } }

        // The system job and the VHD system job of the jobs read last
        public Guid mSysJobGuid { get { return FindJob(job => job.Schedule.IsSystemBackup && !job.Schedule.IsVhdSystemBackup); } }
        public Guid mSysVhdJobGuid { get { return FindJob(job => job.Schedule.IsVhdSystemBackup); } }

        private Guid FindJob(Predicate<JobData> match)
        {
            JobData found = mBackupJobs.Find(match);
            return found == null ? Guid.Empty : found.setGuid;
        }

        public int NumberJobs
        {
            get { return mBackupJobs.Count; }
        }

        public bool JobExists(Guid jobGuid)
        {
            return this[jobGuid] != null;
        }

        /// <summary>
        /// Gives a job the new signature of its target (after a repartition) in the jobs file.
        /// </summary>
        public void UpdateBackupJobSignature(Guid jobGuid, string signature)
        {
            EditJobs(jobs =>
            {
                foreach (XmlNode job in jobs.DocumentElement.SelectNodes("job"))
                {
                    if (new Guid(job["id"].InnerText) == jobGuid)
                    {
                        job["targetsignature"].InnerText = signature;
                    }
                }
            });
            ReadBackupJobs(false);
        }

        /// <summary>
        /// Booted from the backup drive, the drives carry each other's letters: the job items
        /// are given back the letters of the original drive (backup letter n becomes source letter n).
        /// </summary>
        public void ResetOriginalDrive(bool reset, char windowsDrive, string sourceLetters, string backupLetters)
        {
            if (!reset || string.IsNullOrEmpty(sourceLetters) || string.IsNullOrEmpty(backupLetters))
            {
                return;
            }
            EditJobs(jobs =>
            {
                foreach (XmlNode source in jobs.DocumentElement.SelectNodes("job/item/source"))
                {
                    int index = source.InnerText.Length > 1 && source.InnerText[1] == ':' ? backupLetters.IndexOf(char.ToUpper(source.InnerText[0])) : -1;
                    if (index != -1 && index < sourceLetters.Length && char.ToUpper(source.InnerText[0]) != char.ToUpper(windowsDrive))
                    {
                        source.InnerText = sourceLetters[index] + source.InnerText.Substring(1);
                    }
                }
            });
            ReadBackupJobs(false);
        }

        // Set by CreateExclusionList: every later read of the jobs file adds the system exclusions again
        private bool? mSystemExclusionsDirOnly;

        /// <summary>
        /// Adds the system's own files, which no backup copies, to the exclusions of every job:
        /// the paging, swap and hibernation files and the volume's system folders on each source
        /// drive, and the Windows temp folder. dirOnly adds the folders only.
        /// </summary>
        public void CreateExclusionList(bool dirOnly)
        {
            mSystemExclusionsDirOnly = dirOnly;

            // The wizard's choice (008) to leave the system's files, the temp folders and the
            // Downloads folder out as well is kept in the small-drive exclusions file, which every
            // later read of the jobs honours. The wizard runs as the user: it names that user's folders.
            if (!dirOnly)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode root = doc.AppendChild(doc.CreateElement("exclusions"));
                    root.AppendChild(doc.CreateElement("dironly")).InnerText = "0";
                    List<string> folders = BackupUtil.GetExclusionList(true);
                    folders.Add(GetSpecialFolderPath.GetDownloadsFolder());
                    foreach (string folder in folders)
                    {
                        root.AppendChild(doc.CreateElement("folder")).InnerText = folder + @"\";
                    }
                    doc.Save(Logging.GetSmallDriveExclusionsPath());
                }
                catch (Exception ex)
                {
                    new Logging(Logging.LogFile.Server).LogError("CreateExclusionList: Exclusions file exception error=" + ex.Message);
                }
            }
            AddSystemExclusions(dirOnly);
        }

        private void AddSystemExclusions(bool dirOnly)
        {
            string windowsTemp = Environment.GetEnvironmentVariable("windir") + @"\TEMP";
            // The folders the wizard left out (CreateExclusionList)
            XmlDocument userFolders = new XmlDocument();
            try
            {
                if (System.IO.File.Exists(Logging.GetSmallDriveExclusionsPath()))
                {
                    userFolders.Load(Logging.GetSmallDriveExclusionsPath());
                }
            }
            catch (Exception ex)
            {
                new Logging(Logging.LogFile.Server).LogError("AddSystemExclusions: Exclusions file exception error=" + ex.Message);
            }
            foreach (JobData job in mBackupJobs)
            {
                foreach (XmlNode folder in userFolders.SelectNodes("exclusions/folder"))
                {
                    job.Exclusions.AddExclusion(folder.InnerText);
                }
                foreach (ItemData item in job.ItemArray)
                {
                    if (item.mSourcePath == null || item.mSourcePath.Length < 3 || item.mSourcePath[1] != ':')
                    {
                        continue;
                    }
                    string root = item.mSourcePath.Substring(0, 3);
                    job.Exclusions.AddExclusion(root + @"SYSTEM VOLUME INFORMATION\");
                    job.Exclusions.AddExclusion(root + @"$RECYCLE.BIN\");
                    if (!dirOnly)
                    {
                        job.Exclusions.AddExclusion(root + "PAGEFILE.SYS");
                        job.Exclusions.AddExclusion(root + "SWAPFILE.SYS");
                        job.Exclusions.AddExclusion(root + "HIBERFIL.SYS");
                    }
                }
                job.Exclusions.AddExclusion(windowsTemp);
            }
        }

        /// <summary>
        /// What only the server asks of a job: its VHD host, the scanner's own exclusions, the
        /// shadow copy flag of the run, and the jobs file updates after a run.
        /// </summary>
        public partial class JobData
        {
            private JobExclusions mScanExclusions;

            public bool isShadowCopyNeeded { get; set; }

            // The scanner counts with its own copy, so its lookups don't move the engine's mJes
            public JobExclusions ScanExclusions
            {
                get
                {
                    if (mScanExclusions == null)
                    {
                        mScanExclusions = new JobExclusions { mExclusionsHash = (Hashtable)Exclusions.mExclusionsHash.Clone() };
                    }
                    return mScanExclusions;
                }
            }

            /// <summary>
            /// The signature of the device holding the job's VHD, read from its vhdsignature as
            /// BackupSettings reads it: "0x1234ABCD-3\..." gives "0x1234ABCD", a GPT form its
            /// first 36 characters, anything shorter nothing.
            /// </summary>
            public string VhdHost
            {
                get
                {
                    if (vhdSigniture == null)
                    {
                        return string.Empty;
                    }
                    if (vhdSigniture.StartsWith("0x"))
                    {
                        return vhdSigniture.LastIndexOf('-') != -1 ? vhdSigniture.Remove(vhdSigniture.LastIndexOf('-')) : vhdSigniture;
                    }
                    return vhdSigniture.Length < 36 ? string.Empty : vhdSigniture.Substring(0, 36);
                }
            }

            public void SetLastBackupDate()
            {
                EditJob(job =>
                {
                    job["lastbackup"].InnerText = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    job["initialbackup"].InnerText = "1";
                });
                // the date the monitor's tooltip counts the days from (ElapsedBackupDays)
                Instance.LastBackupDate = DateTime.Now.ToString();
            }

            /// <summary>
            /// Points the job's items at a new version folder, "yyMMdd-HHmm", its kind ("@~%"
            /// realtime (0), "@~&amp;" incremental (1), "@~#" full (2)) and the job's short guid,
            /// which names its versions database (restore skips the 25 characters from "@~").
            /// Below it each item has the folder of its source drive, as RestoreData reads a
            /// backup: "target\version\C"; the next run replaces both folders.
            /// </summary>
            public void UpdateVersionTargetFolder(int target)
            {
                string version = DateTime.Now.ToString("yyMMdd-HHmm") + (target == 0 ? "@~%" : target == 2 ? "@~#" : "@~&") + ((ShortGuid)setGuid).ToString();
                EditJob(job =>
                {
                    foreach (XmlNode item in job.SelectNodes("item"))
                    {
                        string path = item["destin"].InnerText.TrimEnd('\\');
                        if (path.IndexOf("@~") != -1)
                        {
                            path = path.Substring(0, path.LastIndexOf('\\', path.IndexOf("@~")));
                        }
                        item["destin"].InnerText = path + "\\" + version + "\\" + char.ToUpper(item["source"].InnerText[0]);
                    }
                });
            }

            /// <summary>
            /// Deletes the job's earlier version folders and their records in its versions
            /// database, as the server's PurgeDataBackupFolders does for all of them; the version
            /// the job's items point at, the run that has just completed, is kept.
            /// </summary>
            public void PurgePreviousJobVersions()
            {
                Logging log = new Logging(Logging.LogFile.Server);
                string current = ItemArray.Length > 0 ? BackupUtil.VersionFolder(ItemArray[0].mDestPath) : string.Empty;
                current = current.Substring(current.LastIndexOf('\\') + 1);
                SqlItemQueue.SQLiteFileVersions versions = new SqlItemQueue.SQLiteFileVersions(((ShortGuid)setGuid).ToString(), false, log);
                foreach (string path in versions.GetVersionFolders())
                {
                    if (!path.Contains(current))
                    {
                        try
                        {
                            // the whole version folder, with the folders of all its source drives
                            if (System.IO.Directory.Exists(BackupUtil.VersionFolder(path)))
                            {
                                System.IO.Directory.Delete(BackupUtil.VersionFolder(path), true);
                            }
                            versions.RemoveVersionFolder(path);
                        }
                        catch (Exception ex)
                        {
                            log.LogError("PurgePreviousJobVersions: delete backup path exception error=" + ex.Message);
                        }
                    }
                }
            }

            private void EditJob(Action<XmlNode> edit)
            {
                Instance.EditJobs(jobs =>
                {
                    foreach (XmlNode job in jobs.DocumentElement.SelectNodes("job"))
                    {
                        if (new Guid(job["id"].InnerText) == setGuid)
                        {
                            edit(job);
                        }
                    }
                });
            }
        }

        private void EditJobs(Action<XmlDocument> edit)
        {
            using (new SingleGlobalInstance("BackupJobs", 3000))
            {
                XmlDocument jobs = new XmlDocument();
                jobs.Load(Logging.GetBackupJobsPath());
                edit(jobs);
                jobs.Save(Logging.GetBackupJobsPath());
            }
        }
    }
}
