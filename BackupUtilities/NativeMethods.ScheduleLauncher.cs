using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BackupUtilities
{
    /// <summary>
    /// user32 declarations of CloseAutoPlay (013, linked into 007 and 008): find the AutoPlay and
    /// Explorer popups and close them.
    /// </summary>
    public static partial class NativeMethods
    {
        public const uint WM_CLOSE = 0x0010;

        public enum ShowWindowCommand
        {
            SW_HIDE = 0,
            SW_MINIMIZE = 6
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindow(IntPtr className, string windowName);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowByClass(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommand command);
    }
}
