using System;

namespace BackupUtilities
{
    /// <summary>
    /// Helpers shared by the programs and engines.
    /// </summary>
    public static partial class BackupUtil
    {
        /// <summary>
        /// True for a drive letter A to Z (either case).
        /// </summary>
        public static bool ValidDriveLetter(char driveLetter)
        {
            char letter = char.ToUpperInvariant(driveLetter);
            return letter >= 'A' && letter <= 'Z';
        }
    }
}
