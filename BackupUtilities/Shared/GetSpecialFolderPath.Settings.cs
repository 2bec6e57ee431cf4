namespace BackupUtilities.Shared
{
    public static partial class GetSpecialFolderPath
    {
        /// <summary>
        /// Drive letters of the source (system) device, e.g. "C D"; the exclusion browser lists only these drives.
        /// </summary>
        public static string mSourceDriveLetters = string.Empty;
    }
}
