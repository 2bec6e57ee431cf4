using System;

namespace BackupUtilities
{
    public static class ExtensionMethods
    {
        static readonly string[] mSizeUnits = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// A byte count as text in the largest unit that keeps it at 1 or more (1536 -> "1.5 KB").
        /// </summary>
        public static string ToFileSize(this ulong size, int decimals = 1)
        {
            int unit = 0;
            double value = size;
            while (value >= 1024 && unit < mSizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return Math.Round(value, unit == 0 ? 0 : decimals).ToString() + " " + mSizeUnits[unit];
        }

        public static string ToFileSize(this long size, int decimals = 1)
        {
            return ((ulong)Math.Max(size, 0)).ToFileSize(decimals);
        }
    }
}
