using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BackupUtilities
{
    /// <summary>
    /// The window calls CloseAutoPlay closes system popups with (user32).
    /// </summary>
    public static partial class NativeMethods
    {
        public const uint WM_CLOSE = 0x0010;

        public enum ShowWindowCommand
        {
            SW_HIDE = 0,
            SW_MINIMIZE = 6
        }

        // A top-level window by title; no class given
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(IntPtr className, string windowName);

        // A top-level window by class, any title when windowName is null
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowByClass(string className, string windowName);

        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommand command);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
