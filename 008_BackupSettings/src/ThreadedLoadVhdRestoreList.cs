using System;
using System.Threading;
using System.Windows;
using BackupUtilities;
using BackupSettings.DataAccess;

namespace BackupSettings
{
    /// <summary>
    /// Reloads the VHD list of the VHD restore page after the service reports a VHD change: the
    /// device list is refreshed on a worker thread, then the VHD list is reloaded and shown.
    /// </summary>
    public static class ThreadedLoadVhdRestoreList
    {
        public static void LoadVhdRestoreListCallback(object sender, EventArgs e)
        {
            Thread loader = new Thread(() =>
            {
                try
                {
                    new DeviceList(true, false, MainWindow.mAppLog);
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("LoadVhdRestoreListCallback: DeviceList error=" + ex.Message);
                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        MainWindow mainWin = Application.Current.MainWindow as MainWindow;
                        if (mainWin == null || mainWin.mVhdRestorePage == null)
                            return;
                        mainWin.mVhdRestorePage.lvVhdView.DataContext = null;
                        VhdRepository.Instance.LoadVhds();
                        mainWin.mVhdRestorePage.lvVhdView.DataContext = VhdRepository.Instance._vhds;
                    }
                    catch (Exception ex)
                    {
                        MainWindow.mAppLog.LogError("LoadVhdRestoreListCallback: Exception error=" + ex.Message);
                    }
                }));
            });
            loader.IsBackground = true;
            loader.Start();
        }
    }
}
