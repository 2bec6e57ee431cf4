using System;
using System.Collections.Generic;
using BackupUtilities;

namespace BackupSettings.TreeBrowser
{
    /// <summary>
    /// Holds one message-to-colleagues table per tab in mMasterList. mCurrentList picks the table
    /// that Register and NotifyColleagues use. All of this state is static, so every Mediator
    /// object shares it.
    /// </summary>
    public class Mediator
    {
        public Mediator()
        {
        }

        /// <summary>
        /// Table index of a browser that is the only one open (the folder list dialog).
        /// </summary>
        public enum Instance
        {
            DIRECTORY_BROWSER = 0
        }

        public static List<MultiDictionary<string, IColleague>> mMasterList = new List<MultiDictionary<string,IColleague>>();
        public static MultiDictionary<string, IColleague> mCurrentList = null;
        public static int mCurrentMediator = -1;

        /// <summary>
        /// The new table becomes current. After three calls from a clean state the current index is
        /// 2.
        /// </summary>
        public void AddInstance()
        {
            mMasterList.Add(new MultiDictionary<string, IColleague>());
            mCurrentList = mMasterList[++mCurrentMediator];
        }

        public static void Clean()
        {
            mMasterList.Clear();
            mCurrentMediator = -1;
        }

        /// <summary>
        /// The index must lie within mMasterList, or an ArgumentOutOfRangeException is thrown.
        /// </summary>
        public static void SetCurrentInstance(int index)
        {
            mCurrentMediator = index;
            mCurrentList = mMasterList[index];
        }

        public static void RemoveInstance(int index)
        {
            mMasterList.RemoveAt(index);
            mCurrentMediator--;
        }

        public void Register(IColleague colleague, IEnumerable<string> messages)
        {
            foreach (string msg in messages)
            {
                mCurrentList.AddValue(msg, colleague);
            }
        }

        public void Register(IColleague colleague, params string[] messages)
        {
            Register(colleague, (IEnumerable<string>)messages);
        }

        /// <summary>
        /// Handlers run later on the UI thread at ApplicationIdle, so this returns before they run.
        /// The colleague list is taken from mCurrentList when the message is queued. An unknown
        /// message is ignored, and failures while queuing are swallowed.
        /// </summary>
        public static void NotifyColleagues(string message, object args)
        {
            try
            {
                if (mCurrentList.ContainsKey(message))
                {
                    List<IColleague> colleagues = mCurrentList[message];
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (System.Threading.ThreadStart)(() =>
                        {
                            foreach (IColleague colleague in colleagues)
                                colleague.MessageNotification(message, args);
                        }));
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Tab i gets the i-th unique target. Each tab's table must already exist and hold
        /// "setSourceItems", "setTargetDriveItem" and "setTargetPath", or indexing throws.
        /// </summary>
        public void PopulateBackupJobItems (Model.BackupJobs job)
        {
            int tabCount = 0;

            foreach (string target in job.mUniqueTargets)
            {
                Mediator.SetCurrentInstance(tabCount);
                List<string> sources = new List<string>();

                foreach (Model.BackupJobItem item in job.JobItems)
                {
                    // For local jobs the source is matched by the item's target drive. For
                    // example, "D:\Backup" is cut to "D:" and padded to "D:\". Cloud jobs give
                    // every source to every tab.
                    string driveOnly = job.IsCloudBackup ? item.SourcePath : item.TargetPath.Remove(item.TargetPath.LastIndexOf('\\'));
                    if (driveOnly.Length < 3)
                    {
                        driveOnly += "\\";
                    }

                    if (job.IsCloudBackup || (driveOnly == target))
                    {
                        sources.Add(item.SourcePath);
                    }
                }
                foreach (IColleague colleague in mMasterList[tabCount]["setSourceItems"])
                {
                    colleague.SetSourceTreeItems(sources);
                }
                foreach (IColleague colleague in mMasterList[tabCount]["setTargetDriveItem"])
                {
                    colleague.SetTargetDriveItem(target);
                }
                tabCount += 1;
            }

            // If Cloud Backup, PopulateBackupJobItems setup stops here
            if (job.IsCloudBackup)
            {
                return;
            }

            // Otherwise populate the target paths
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle,
                (System.Threading.ThreadStart)(() =>
            {
                tabCount = 0;
                foreach (string target in job.mUniqueTargets)
                {
                    // Resolve mapped drive letters to their network paths
                    Mediator.SetCurrentInstance(tabCount);
                    string targetDrive = target;
                    // UNC targets are kept. A mapped letter such as "Z:\" becomes "\\host\share\".
                    // For a local drive the buffer stays empty and the letter is kept.
                    if (!target.StartsWith("\\\\"))
                    {
                        System.Text.StringBuilder targetNetPath = new System.Text.StringBuilder(512);
                        int size = targetNetPath.Capacity;
                        BackupUtilities.NativeMethods.WNetGetConnection(target[0].ToString() + ":", targetNetPath, ref size);
                        if (targetNetPath.Length > 0)
                        {
                            targetDrive = target.Replace(target[0].ToString() + ":", targetNetPath.ToString());
                        }
                    }
                    foreach (IColleague colleague in mMasterList[tabCount]["setTargetPath"])
                    {
                        colleague.SetTargetTreePath(targetDrive, tabCount);
                    }
                    tabCount += 1;
                }
#if !RESTOREDATA
                // Select the first tab
                Dialogs.BackupJobBrowser.mInst.JobTabs[0].IsTabSelected = true;
#endif
            }));
        }

        /// <summary>
        /// Replaces any existing JobItems with items read back from the tabs. Only the first
        /// colleague registered for each key is asked.
        /// </summary>
        public Model.BackupJobs RetrieveBackupItems (Model.BackupJobs jd)
        {
            jd.JobItems = new List<Model.BackupJobItem>();

            for (int tabCount = 0; tabCount < mMasterList.Count; tabCount++)
            {
                string drive = mMasterList[tabCount]["getTargetItems"][0].GetTargetTreePath();
                // A target that starts with a lowercase letter is swapped for the tab's
                // disconnected path. Tabs with no target are skipped.
                if ((drive != string.Empty) && Char.IsLower(drive[0]))
                {
                    drive = mMasterList[tabCount]["getDisconnectPath"][0].GetDisconnectedPath();
                }
                if (drive == string.Empty)
                    continue;

                foreach (string source in mMasterList[tabCount]["getSourceItems"][0].GetSourceTreeItems())
                {
                    bool isDup = false;
                    // Duplicates are only searched among items that share this target.
                    foreach (Model.BackupJobItem newItem in jd.JobItems)
                        if (newItem.TargetPath == drive)
                        {
                            // "\*.*" sources drop their last three characters before comparison.
                            // If "C:\A\B\" contains an existing "C:\A\", the new source is
                            // dropped. If the existing item contains the new one, the existing
                            // item takes the new source. The match is by substring, not by prefix.
                            if (source.IndexOf("\\*.*") != -1)
                            {
                                string newSource = source.Remove(source.Length - 3, 3);
                                string oldSource = newItem.SourcePath.Remove(newItem.SourcePath.Length - 3, 3);
                                if (newSource.IndexOf(oldSource) != -1)
                                {
                                    isDup = true;
                                    break;
                                }
                                else if (oldSource.IndexOf(newSource) != -1)
                                {
                                    newItem.SourcePath = source;
                                    isDup = true;
                                    break;
                                }
                            }
                            else if (source == newItem.SourcePath)
                            {
                                isDup = true;
                                break;
                            }
                        }
                    if (!isDup)
                    {
                        Model.BackupJobItem jdi = new Model.BackupJobItem();
                        jdi.SourcePath = source;
                        jdi.TargetPath = drive;
                        jd.JobItems.Add(jdi);
                    }
                }
            }
            return jd;
        }
    }

    /// <summary>
    /// Maps each key to a list of values. Reading a missing key through the inherited indexer
    /// throws.
    /// </summary>
    public class MultiDictionary<T, K> : Dictionary<T, List<K>>
    {
        private void EnsureKey(T key)
        {
            // A key present with a null list gets a fresh list, so a later Add never hits null.
            if (!this.ContainsKey(key))
                this[key] = new List<K>(1);
            else if (this[key] == null)
                this[key] = new List<K>(1);
        }

        public void AddValue(T key, K newItem)
        {
            EnsureKey(key);
            this[key].Add(newItem);
        }

        public void AddValues(T key, IEnumerable<K> newItems)
        {
            EnsureKey(key);
            this[key].AddRange(newItems);
        }

        /// <summary>
        /// Returns true whenever the key exists, even if the value was absent. A key whose list
        /// becomes empty is removed.
        /// </summary>
        public bool RemoveValue(T key, K value)
        {
            if (!this.ContainsKey(key))
                return false;
            this[key].Remove(value);
            if (this[key].Count == 0)
                this.Remove(key);
            return true;
        }

        public bool RemoveAllValue (T key, Predicate<K> match)
        {
            if (!this.ContainsKey(key))
                return false;
            this[key].RemoveAll(match);
            if (this[key].Count == 0)
                this.Remove(key);
            return true;
        }
    }
}
