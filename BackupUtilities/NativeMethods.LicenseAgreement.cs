using System;
using System.Runtime.InteropServices;

namespace BackupUtilities
{
    /// <summary>
    /// shell32 declaration of the licence agreement (012): tells the shell that file associations
    /// changed, so the shell extension is loaded.
    /// </summary>
    public static partial class NativeMethods
    {
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
    }
}
