using System;
using System.Runtime.InteropServices;

namespace BackupUtilities
{
    /// <summary>
    /// user32 declarations of the backup monitor (009): the safe-mode boot metric and the removal of
    /// queued mouse messages.
    /// </summary>
    public static partial class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Message
        {
            public IntPtr hWnd;
            public uint msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PeekMessage(out Message message, HandleRef hWnd, uint filterMin, uint filterMax, uint removeMessage);
    }
}
