namespace BackupSettings.Model
{
    /// <summary>
    /// The members of the restore window's job item (its Model/BackupJobItem.cs, left out of the
    /// build for the one shared BackupJobItem).
    /// </summary>
    public partial class BackupJobItem
    {
        /// <summary>
        /// A restore job item: what to restore and where to.
        /// </summary>
        public static BackupJobItem CreateJobItem ( string sourcePath, string targetPath )
        {
            return new BackupJobItem { SourcePath = sourcePath, TargetPath = targetPath };
        }

        /// <summary>
        /// A path counts as valid when it is a UNC path or contains ":\" anywhere, so "C:\data"
        /// and "\\host\share" both pass. A null path throws.
        /// </summary>
        public bool IsValidSource
        {
            get { return ( SourcePath.StartsWith ( @"\\" ) || ( SourcePath.Contains ( ":\\" ) ) ); }
        }
        public bool IsValidTarget
        {
            get { return ( TargetPath.StartsWith ( @"\\" ) || TargetPath.Contains ( ":\\" ) ); }
        }
    }
}
