/*
 * Holds one source-to-target path pair of a numbered backup job, plus helpers that read the target
 * path's prefix and form.
 */
namespace BackupSettings.Model
{
    /// <summary>
    /// Data object to store individual gui Backup Item Job to be processed.
    /// </summary>
    public partial class BackupJobItem
    {
        #region Public methods

        public static BackupJobItem CreateJobItem ( string sourcePath, string targetPath, uint itemNumber, uint jobNumber )
        {
            return new BackupJobItem { SourcePath = sourcePath, TargetPath = targetPath, ItemNumber = itemNumber, JobNumber = jobNumber };
        }
        #endregion

        #region Public Properties

        public string SourcePath { get; set; }
        public string TargetPath { get; set; }
        public uint ItemNumber { get; set; }
        public uint JobNumber { get; set; }
        public string GetTargetPathSignature
        {
            get
            {
                // Keeps the text ending two characters before the first backslash, so "ABCD:\Data"
                // gives "ABC"; a backslash at index 0 or 1, or none at all, makes the length
                // negative and Substring throws.
                return TargetPath.Substring ( 0, ( TargetPath.IndexOf ( '\\' ) - 2 ) );
            }
        }

        public bool IsTargetNormalized
        {
            get
            {
                // True when ":\" appears anywhere in the target or it starts with a double
                // backslash.
                return ( TargetPath.Contains ( @":\" ) || TargetPath.StartsWith ( @"\\" ) );

            }
        }

        #endregion
    }
}
