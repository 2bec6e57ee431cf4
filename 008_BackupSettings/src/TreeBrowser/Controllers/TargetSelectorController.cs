using Alphaleonis.Win32.Filesystem;

using BackupSettings.DataAccess;
using BackupSettings.Model;
using BackupSettings.Dialogs;
using BackupSettings.Resources; 
using BackupSettings.TreeBrowser;

using BackupUtilities;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;

using RestoreData.TreeBrowser.Controllers;

namespace BackupSettings.TreeBrowser.Controllers
{
    /// <summary>
    /// Mediator colleague that builds the backup target list for one job browser tab. It also keeps
    /// the selected target and the original target path in step as devices come and go.
    /// </summary>
    public class TargetSelectorController : BaseController, INotifyPropertyChanged
    {
        /// <summary>
        /// Read once, when the type is first used. It is null if the application's main window is
        /// not a MainWindow at that point.
        /// </summary>
        private static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        public delegate void DeviceConnectedDelegate();
        public event DeviceConnectedDelegate DeviceConnectedRoutine;

        private BackupTargets mCurrentListItem = null;
        private int mSelectedDisconnectIndex = 0;
        private int mTabNumber;
        private MultiDictionary<string, IColleague> mCurrentList;

        /// <summary>
        /// GetBackupTargets returns a new collection rather than refilling this one, so anything
        /// still holding the old collection keeps stale items.
        /// </summary>
        public ObservableCollection<BackupTargets> mBackupTargets = new ObservableCollection<BackupTargets>();

        /// <summary>
        /// Keyed by RootDir and rebuilt with the list. Add throws on a repeated root, which is why
        /// the job-item pass below checks for an existing entry first.
        /// </summary>
        private Dictionary<string, BackupTargets> mTargetLookup = new Dictionary<string, BackupTargets>();

        private string mOriginalTarget = string.Empty;

        #region Constructor

        public TargetSelectorController()
        {
            Mediator.Register(this, new string[] { "selectTargetDevice", "externalDeviceConnected", "setTargetDriveItem", "getDisconnectPath" });

            mCurrentListItem = null;
            mBackupTargets = GetBackupTargets();
            // The tab index is fixed at construction. ItemSelected uses it to ignore selections
            // made on other tabs.
            mTabNumber = Mediator.mCurrentMediator;
            mCurrentList = Mediator.mMasterList[mTabNumber];

            // we need to register our handler class-based since the object we are using in the data binding
            // is declared outside of the WPF VisualTree and the Selected event won't get to us otherwise.

            EventManager.RegisterClassHandler(typeof(ListBox), ListBox.SelectionChangedEvent, new RoutedEventHandler(ItemSelected));
        }

        /// <summary>
        /// Throws KeyNotFoundException for a root that is not in the current list.
        /// </summary>
        public BackupTargets this[string root]
        {
            get
            {
                return mTargetLookup[root];
            }
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Identify all external and other partitionable media currently connected to the system that is writeable
        /// </summary>
        /// <returns>ObservableCollection<BackupTargets></returns>
        public ObservableCollection<BackupTargets> GetBackupTargets()
        {
            ObservableCollection<BackupTargets> targets = new ObservableCollection<BackupTargets>();
            // Cleared before the scan so the lookup holds only the targets returned here.
            mTargetLookup.Clear();

            DeviceList devs = new DeviceList(false, false, MainWindow.mAppLog);
            foreach (var dr in DriveInfo.GetDrives())
            {
                bool isReady = dr.IsReady;
                bool isLocked = false;
                string volLabel = dr.VolumeLabel;

                // A drive that is not ready is kept only when its device is connected and
                // BitLocker is enabled in BackupConfig; it then counts as ready and is labelled
                // "Locked". A VHD device gets a label but stays not ready, so it is still left
                // out.
                if (!isReady)
                {
                    try
                    {
                        DeviceList.BackupDevice dev = devs.BackupDeviceFromDriveLetter(dr.Name[0]);

                        if (dev != null && dev.IsVhdDevice)
                        {
                            volLabel = "Inaccessible";
                        }
                        else
                        if (dev != null && dev.IsDeviceConnected && BackupConfig.Instance.BitLockerEnabled)
                        {
                            isReady = true;
                            isLocked = true;
                            // ItemSelected compares the label with this exact string to decide
                            // when to launch PasswordPrompt, so both must change together.
                            volLabel = "Locked";
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogText("GetBackupTargets: Error accessing BitLocker drive " + dr.Name + " -> " + ex.Message);
                        // A drive whose device lookup fails is left out of the list.
                        continue;
                    }
                }

                // Removable, fixed and network drives pass this test. Optical, RAM, unknown and
                // no-root drives never appear.
                if (isReady && dr.DriveType != DriveType.CDRom && dr.DriveType != DriveType.NoRootDirectory && dr.DriveType != DriveType.Ram && dr.DriveType != DriveType.Unknown)
                {
                    try
                    {
                        // Only RECOVERY is matched regardless of case; the other labels must match
                        // exactly. The size rule drops a drive only when it is both small and
                        // nearly full: under 2,147,483,648 bytes total and under 524,288,000 free.
                        // So a 1.5 GB drive with 1 GB free is still listed. Locked drives skip the
                        // size rule.
                        if (dr.VolumeLabel == "SYSTEM" || dr.VolumeLabel.ToUpper() == "RECOVERY" ||
                            dr.VolumeLabel == "IBM_SERVICE" || dr.VolumeLabel == "HP_TOOLS" ||
                            (!isLocked && dr.TotalSize < 2147483648 && dr.TotalFreeSpace < 524288000))
                        {
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogText("GetBackupTargets: Error accessing drive " + dr.Name + " -> " + ex.Message);
                        continue;
                    }
                    
                    // Every local drive found here is tagged eSATA, whatever its real interface.
                    BackupTargets target = new BackupTargets(dr.Name, volLabel, dr.TotalSize, dr.TotalFreeSpace, DeviceInterfaces.eSATA, true);
                    targets.Add(target);
                    mTargetLookup.Add(target.RootDir, target);
                }
            }

            // find any mapped network drives that were not identified above and add them to the backup target lists

            for (char driveLetter = 'A'; driveLetter <= 'Z'; driveLetter++)
            {
                string mappedDrive = driveLetter.ToString() + ":\\";
                if (!mTargetLookup.ContainsKey(mappedDrive))
                {
                    // The return code of WNetGetConnection is not checked. A non-empty buffer is
                    // taken to mean the letter is mapped, and its text is used for the new target.
                    StringBuilder sb = new StringBuilder(512);
                    int size = sb.Capacity;

                    BackupUtilities.NativeMethods.WNetGetConnection(driveLetter.ToString() + ":", sb, ref size);
                    if (sb.Length > 0)
                    {
                        BackupTargets target = new BackupTargets(sb.ToString(), driveLetter.ToString() + ":\\", sb.ToString(), 0, 0, DeviceInterfaces.Unknown, true);
                        targets.Add(target);
                        mTargetLookup.Add(target.RootDir, target);
                        MainWindow.mAppLog.LogText("GetBackupTargets: Mapped network drive found=" + driveLetter.ToString() + ":\\");
                    }
                }
            }

            // if this is the item browser, ensure that the target select portion of the listbox indicates that 
            // the drives identified in the job item list are available to be overwritten.

            if (MainWindow.mJobs.mCurrentJob!=null)
            {
                foreach (var jobItem in MainWindow.mJobs.mCurrentJob.JobItems)
                {
                    // A lower-case drive letter in a job target follows the same convention as the
                    // display string in MessageNotification, where lower case marks a drive that
                    // is not ready. Such targets are added here even though the drive scan did not
                    // list them.
                    if (char.IsLower(jobItem.TargetPath[0]))
                    {
                        Devices dev = null;
                        
                        try
                        {
                            // The device signature is the partition signature minus its last two
                            // characters. Any missing key throws and is logged, and dev stays
                            // null, so the sizes below become 0.
                            string sig = DeviceRepository.mPartitionLookup[jobItem.TargetPath.ToUpper()[0]];
                            sig = sig.Remove(sig.Length - 2, 2);
                            dev = mMainWin.devices.mDeviceSigLookup[sig];
                        }
                        catch (Exception ex)
                        {
                            MainWindow.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + ex.Message);
                        }

                        // Sizes are the device values scaled by 512. For example, a capacity of
                        // 2,000,000 with 500,000 used gives 1,024,000,000 total and 768,000,000
                        // free. Substring(0, 3) keeps the root, e.g. "e:\".
                        BackupTargets target = new BackupTargets(jobItem.TargetPath.Substring(0, 3), 
                                                                 string.Empty,
                                                                 (dev == null ? 0 : (long) (dev.DeviceCapacity * 512)),
                                                                 (dev == null ? 0 : (long) ((dev.DeviceCapacity -dev.DeviceUsedSpace) * 512)),
                                                                 DeviceInterfaces.USB, false);

                        // Several job items can point at the same drive. This keeps one entry per
                        // root so the lookup Add does not throw. SingleOrDefault itself throws if
                        // two matches are already present.
                        if (targets.SingleOrDefault(x => x.RootDir == target.RootDir) == null)
                        {
                            targets.Add(target);
                            mTargetLookup.Add(target.RootDir, target);
                        }
                    }
                }
            }

            // if we are running the Server Backup Software, we can also backup to a network location

            if (BackupConfig.Instance.ConfigExecutiveSoftware || BackupConfig.Instance.ConfigSurvivalSoftware || BackupConfig.Instance.ConfigExpressSoftware)
            {
                // Added only when one of these config flags is set. SetTargetDriveItem finds this
                // node by its display string when a target path starts with a backslash.
                BackupTargets node = new BackupTargets(AppStrings.ItemBrowser_NodeNetwork, string.Empty, 0, 0, DeviceInterfaces.Network, true);
                targets.Add(node);
                mTargetLookup.Add(node.RootDir, node);
            }

            return targets;
        }

        /// <summary>
        /// This handler is invoked when an item in the target location list box is selected. 
        /// This event is a wild card. The method will first verify that the tabitem that received the event assigned to it is the one that can accept the
        /// event we generated. The method is brought into existance when the user is setting up a new job or editting an existing job and selects a
        /// target destination that is different than the last destination selected.
        /// It is also invoked if the user has locked down a target and needs to provide a password to unlock the device. In this case, we will launch the 
        /// PasswordPrompt application and wait for it to exit before continuing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ItemSelected(object sender, RoutedEventArgs e)
        {
            try
            {
                // Registered as a class handler, so this runs for every ListBox selection in the
                // application, and for the controllers of a browser opened earlier too. The tab
                // check and the item type check discard selections that do not belong here.
                int destinationTab = BackupJobBrowser.Inst.tcBackupItems.SelectedIndex;
                if (destinationTab != mTabNumber || BackupJobBrowser.Inst.JobTabs[mTabNumber].Targets != this)
                    return;

                ListBox mySender = e.OriginalSource as ListBox;
                BackupTargets item = mySender.SelectedItem as BackupTargets;
                if (item == null)
                    return;

                // Blocks the UI thread until PasswordPrompt exits. Only a non-zero exit code
                // rebuilds the list. The reselection reuses the sender's SelectedIndex, so it
                // relies on the rebuilt list keeping the same order. DeviceConnectedRoutine needs
                // a subscriber; without one the call throws and is logged by the catch below.
                if (item.VolumeLabel == "Locked")
                {
                    MainWindow.mAppLog.LogText("ItemSelected: Launch PasswordPrompt");
                    Process passwordPrompt = new Process
                    {
                        StartInfo =
                        {
                            FileName = "PasswordPrompt.exe",
                            Arguments = "/LockStatus /NoOptions",
                            WorkingDirectory = Environment.CurrentDirectory
                        }
                    };

                    passwordPrompt.Start();
                    passwordPrompt.WaitForExit();
                    if (passwordPrompt.ExitCode != 0)
                    {
                        mBackupTargets = GetBackupTargets();
                        mBackupTargets[((ListBox) sender).SelectedIndex].IsTargetSelected = true;
                        DeviceConnectedRoutine.Invoke();
                    }
                }

                // targetChanged is sent only when the root differs from the last one, so
                // reselecting the same target sends nothing.
                if (mCurrentListItem == null || item.RootDir != mCurrentListItem.RootDir )
                {
                    mCurrentListItem = item; if (mTabNumber == 0) BackupJobBrowser.IsTargetRemovable = true;
                    if (item!=null) Mediator.NotifyColleagues("targetChanged", item);
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("ItemSelected: Exception error=" + ex.Message);
            }
        }

        #endregion Methods

        #region IColleague Methods

        /// <summary>
        /// IColleague method that changes the target path listed in the TargetPath textbox. This method is invoked
        /// when the user is performing a restore operation to a new target location.
        /// </summary>
        /// <param name="target"></param>
        public override void SetTargetDriveItem(string target)
        {
            if (mBackupTargets == null)
                return;

            int index = 0;
            BackupTargets curTarget = null;

            // target must be non-empty. Its first character decides between matching a drive
            // letter and matching the network node. SingleOrDefault throws if more than one target
            // matches.
            if (target[0] != '\\')
            {
                // 'target' normally will have a drive letter identified at the start of the string.

                curTarget = mBackupTargets.SingleOrDefault(x => char.ToUpper(x.Display[0]) == char.ToUpper(target[0]));
            }
            else
            {
                // network drives will not be identified with a drive letter. Instead, they will be identified by a network path. In this
                // case we select the network node of the target listbox.

                curTarget = mBackupTargets.SingleOrDefault(x => x.Display == AppStrings.ItemBrowser_NodeNetwork);
            }

            if (curTarget != null)
            {
                // Sent straight to the first colleague registered for targetChanged instead of
                // broadcast, so that entry must exist. The path is stored as passed, keeping its
                // drive letter case.
                mCurrentList["targetChanged"][0].MessageNotification("targetChanged", curTarget);
                curTarget.IsTargetSelected = true;
                mSelectedDisconnectIndex = index;
                mOriginalTarget = target;
            }
        }

        public override string GetDisconnectedPath()
        {
            // Upper-cases only the drive letter, e.g. "e:\Data" becomes "E:\Data". Throws if no
            // original target has been recorded yet.
            return (char.ToUpper(mOriginalTarget[0]).ToString() + mOriginalTarget.Substring(1));
        }

        /// <summary>
        /// IColleage method that is invoked whenever the selected or targetdevice messages are sent. Once the BackupJobBrowser instance is invoked, this method
        /// must be the first one invoked on the object after constructing it. It sets up the initial state of the UI that the user will see.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public override void MessageNotification(string message, object args)
        {
            switch (message)
            {
                case "selectTargetDevice":
                    int index = -1;
                    try
                    {
                        // args must be a boxed int. Only -1 and indexes past the end fall back to
                        // 0; any other negative index throws and is logged.
                        index = (int) args;

                        if (index >= mBackupTargets.Count || index == -1)
                            index = 0;

                        // Clearing first means the flag really changes to true, even when this
                        // item was already selected.
                        mBackupTargets[index].IsTargetSelected = false;
                        mBackupTargets[index].IsTargetSelected = true;

                        // Prefers the single disconnected target. With two or more,
                        // SingleOrDefault throws, mOriginalTarget stays empty and targetChanged is
                        // not sent.
                        if (mOriginalTarget == string.Empty)
                        {
                            BackupTargets target = mBackupTargets.SingleOrDefault(x => x.IsConnected == false);
                            if (target!=null) mOriginalTarget = target.RootDir;
                        }

                        if (mOriginalTarget == string.Empty)
                            mOriginalTarget = mBackupTargets[index].RootDir;

                        // Goes through the mediator's current list, not the list captured for this
                        // tab in the constructor.
                        BackupSettings.TreeBrowser.Mediator.mCurrentList["targetChanged"][0].MessageNotification("targetChanged", mBackupTargets[index]) ;
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogError("MessageNotification: SelectTargetDevice error=" + ex.Message);
                        MainWindow.mAppLog.LogError("Target count=" + mBackupTargets.Count.ToString() + " index=" + index.ToString());
                    }
                    break;

                case "externalDeviceConnected":
                    try
                    {
                        bool recovery = false;
                        string newTarget = string.Empty;

                        foreach (BackupTargets target in mBackupTargets)
                        {
                            // recovery becomes true as soon as any selected target is found, so
                            // the else branch below runs only when nothing was selected.
                            // mOriginalTarget must be non-empty by now, or the index in the next
                            // test throws.
                            if (target.IsTargetSelected)
                            {
                                recovery = true;
                                if (char.ToLower(target.RootDir[0]) == char.ToLower(mOriginalTarget[0]))
                                    break;
                                else
                                {
                                    recovery = true;

                                    // If the selected drive has gone away, the original target is
                                    // kept and the old item is marked disconnected before the
                                    // rebuild.
                                    if (new DriveInfo(target.RootDir).IsReady == false)
                                    {
                                        newTarget = mOriginalTarget;
                                        target.IsConnected = false;
                                        break;
                                    }

                                    newTarget = target.RootDir;
                                    break;
                                }
                            }
                        }

                        // The rebuild drops every selection flag; the branches below set them
                        // again.
                        mBackupTargets = null;
                        mBackupTargets = GetBackupTargets();

                        if (recovery)
                        {
                            // The callback runs before the reselection below.
                            DeviceConnectedRoutine.Invoke();
                            mBackupTargets[mSelectedDisconnectIndex].IsTargetSelected = true;
                            // When SetTargetDriveItem finds a match, it stores this upper-cased
                            // path back into mOriginalTarget. The tree path shows the drive letter
                            // in upper case when the drive is ready and in lower case when it is
                            // not, e.g. "e:\Backups" for a missing E:.
                            this.SetTargetDriveItem(char.ToUpper(mOriginalTarget[0]).ToString() + mOriginalTarget.Substring(1));
                            IColleague targetTreeView = (IColleague) mCurrentList["setTargetPath"][0];
                            string displayString = new DriveInfo(mOriginalTarget).IsReady ?
                                              char.ToUpper(mOriginalTarget[0]).ToString() + mOriginalTarget.Substring(1) :
                                              char.ToLower(mOriginalTarget[0]).ToString() + mOriginalTarget.Substring(1);

                            targetTreeView.SetTargetTreePath(displayString, mTabNumber);
                        }
                        else
                        {
                            TargetRootController._IgnoreSelections = true;

                            if (mTargetLookup.ContainsKey(newTarget))
                            {
                                this[newTarget].IsTargetSelected = true;
                            }
                            else
                            {
                                mBackupTargets[0].IsTargetSelected=true;
                            }

                            DeviceConnectedRoutine.Invoke();
                            TargetRootController._IgnoreSelections = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + ex.Message);
                    }
                    break;
            }
        }
        #endregion IColleague Methods

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion // INotifyPropertyChanged Members
    }
}
