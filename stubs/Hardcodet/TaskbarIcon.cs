// Stands in for Hardcodet's tray icon library (Hardcodet.Wpf.TaskbarNotification: TaskbarIcon and
// BalloonIcon), which is not served as a package. TaskbarIcon derives from H.NotifyIcon.Wpf's and
// adds only the names the monitor uses that differ there.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Stand-in for Hardcodet's TaskbarIcon (Hardcodet.Wpf.TaskbarNotification, not served): H.NotifyIcon's
    /// TaskbarIcon, which has the same tray events, TrayToolTip and IconSource, plus the names the monitor
    /// uses that differ there. Like Hardcodet's, the icon is created when the object is made, also when it
    /// lives in a resource dictionary, and a shell that refuses it leaves IsTaskbarIconCreated false.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            try
            {
                ForceCreate(false);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// True once the icon is in the notification area.
        /// </summary>
        public bool IsTaskbarIconCreated
        {
            get { return IsCreated; }
        }

        /// <summary>
        /// Shows a balloon with a title, a text and one of the standard symbols.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }

    /// <summary>
    /// Stand-in for Hardcodet's BalloonIcon: the symbol of a balloon, with the values of H.NotifyIcon's
    /// NotificationIcon.
    /// </summary>
    public enum BalloonIcon
    {
        None = NotificationIcon.None,
        Info = NotificationIcon.Info,
        Warning = NotificationIcon.Warning,
        Error = NotificationIcon.Error
    }
}
