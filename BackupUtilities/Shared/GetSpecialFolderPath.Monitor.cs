using System;

namespace BackupUtilities.Shared
{
    public static partial class GetSpecialFolderPath
    {
        /// <summary>
        /// The Windows system folder (System32), where the monitor starts the virus scanner.
        /// </summary>
        public static string GetSystemFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.System);
        }
    }
}
