using System;
using System.Windows;

namespace BackupSettings
{
    /// <summary>
    /// Selects a device of the device page's list from a timer, once the list has been rebuilt
    /// after a device change. int.MaxValue selects nothing.
    /// </summary>
    public class TargetDeviceSelector
    {
        private readonly int mIndex;

        public TargetDeviceSelector(int index)
        {
            mIndex = index;
        }

        /// <summary>TimerCallback: runs on a pool thread, selects on the UI thread.</summary>
        public void SelectTarget(object state)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    MainWindow mainWin = Application.Current.MainWindow as MainWindow;
                    if (mainWin == null || mainWin.mBootTargetPage == null || mIndex == int.MaxValue)
                        return;
                    if (mIndex < mainWin.mBootTargetPage.listView1.Items.Count)
                    {
                        mainWin.mBootTargetPage.listView1.SelectedIndex = mIndex;
                        mainWin.mBootTargetPage.listView1.ScrollIntoView(mainWin.mBootTargetPage.listView1.SelectedItem);
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.mAppLog.LogError("TargetDeviceSelector: SelectTarget error=" + ex.Message);
                }
            }));
        }
    }
}
