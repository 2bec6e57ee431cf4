/*
 * A plain record for one copy item in a backup job, holding source and target paths plus item and
 * job numbers. It also has rough path-shape checks and extracts the text that comes before the
 * target's drive letter.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace  RestoreData.Model
{
    public  class BackupJobItem
    {
        public static BackupJobItem CreateJobItem(string sourcePath, string targetPath, UInt32 itemNumber, UInt32 jobNumber)
        {
            BackupJobItem item = new BackupJobItem()
                {
                    SourcePath = sourcePath,
                    TargetPath = targetPath,
                    ItemNumber = itemNumber,
                    JobNumber  = jobNumber
                };

            return item;
        }

        public BackupJobItem() : base()
        {
            ;
        }

        public bool IsValidSource
        {
            // True for paths starting with "//" or containing ":\", for example "C:\data". A null
            // SourcePath throws here.
            get { return (SourcePath.StartsWith("//") || (SourcePath.Contains(":\\"))); }
        }
        public bool IsValidTarget
        {
            get { return (TargetPath.StartsWith("//") || TargetPath.Contains(":\\")); }

        }

        public string SourcePath
        {
            get;
            set;
        }
        public string TargetPath
        {
            get;
            set;
        }
        public UInt32 ItemNumber
        {
            get;
            set;
        }
        public UInt32 JobNumber
        {
            get;
            set;
        }

        public string GetTargetPathSignature
        {
            get
            {
                int position = TargetPath.IndexOf('\\');
                // Keeps what comes before the first backslash, minus the two characters of drive
                // letter and colon. For "SIGC:\dir", the backslash is at 5, so Substring(0, 3)
                // returns "SIG". With no backslash or one before index 2, the length goes negative
                // and Substring throws.
                string devSig = TargetPath.Substring(0, position - 2);

                return devSig;
            }
        }
    };
}
