using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using BackupUtilities;
using RestoreData.Model;
using BackupSettings.Model;
using RestoreData.Resources;

using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;
using BackupSettings.TreeBrowser;

namespace RestoreData.TreeBrowser.Controllers
{
    /// <summary>
    /// Lists the drives a restore can be written to, plus the network node, and tells the
    /// destination tree (TargetRootController) which one was picked with "targetChanged".
    /// </summary>
    public class TargetSelectorController : BaseController
    {
        public delegate void DeviceConnectedDelegate();
        public event DeviceConnectedDelegate DeviceConnectedRoutine;

        /// <summary>
        /// Rebuilt, as a new collection, whenever a device comes or goes.
        /// </summary>
        public ObservableCollection<BackupTargets> mRestoreTargets = new ObservableCollection<BackupTargets>();

        private BackupTargets mCurrentListItem = null;

        public TargetSelectorController()
        {
            Mediator.Register(this, new string[] { "externalDeviceConnected" });
            mRestoreTargets = GetRestoreTargets();

            // The list box sits inside the view's template, so its selection is caught class-wide;
            // ItemSelected ignores list boxes that hold anything but restore targets.
            EventManager.RegisterClassHandler(typeof(ListBox), ListBox.SelectionChangedEvent, new RoutedEventHandler(ItemSelected));
        }

        /// <summary>
        /// The ready removable, fixed and network drives, then the network node.
        /// </summary>
        public ObservableCollection<BackupTargets> GetRestoreTargets()
        {
            ObservableCollection<BackupTargets> targets = new ObservableCollection<BackupTargets>();

            foreach (var dr in DriveInfo.GetDrives())
            {
                try
                {
                    if (dr.IsReady && dr.DriveType != DriveType.CDRom && dr.DriveType != DriveType.NoRootDirectory && dr.DriveType != DriveType.Ram && dr.DriveType != DriveType.Unknown)
                    {
                        targets.Add(new BackupTargets(dr.Name, dr.VolumeLabel, dr.TotalSize, dr.TotalFreeSpace, DeviceInterfaces.Volume, true));
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.Instance.mAppLog.LogText("GetRestoreTargets: Error accessing drive " + dr.Name + " -> " + ex.Message);
                }
            }

            try
            {
                targets.Add(new BackupTargets(AppStrings.ItemBrowser_NodeNetwork, string.Empty, 0, 0, DeviceInterfaces.Network, true));
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("GetRestoreTargets: Network node exception error=" + ex.Message);
            }

            return targets;
        }

        private void ItemSelected(object sender, RoutedEventArgs e)
        {
            try
            {
                ListBox mySender = e.OriginalSource as ListBox;
                BackupTargets item = mySender?.SelectedItem as BackupTargets;
                if (item == null)
                    return;

                // Reselecting the same target sends nothing.
                if (mCurrentListItem == null || item.RootDir != mCurrentListItem.RootDir)
                {
                    mCurrentListItem = item;
                    Mediator.NotifyColleagues("targetChanged", item);
                }
            }
            catch (Exception ex)
            {
                MainWindow.Instance.mAppLog.LogError("ItemSelected: Exception error=" + ex.Message);
            }
        }

        public override void MessageNotification(string message, object args)
        {
            if (message == "externalDeviceConnected")
            {
                try
                {
                    mRestoreTargets = GetRestoreTargets();
                    mCurrentListItem = null;
                    DeviceConnectedRoutine?.Invoke();
                }
                catch (Exception ex)
                {
                    MainWindow.Instance.mAppLog.LogError("MessageNotification: ExternalDeviceConnected error=" + ex.Message);
                }
            }
        }
    }
}
