/*
 * A plain holder: the constructor copies each of its ten arguments unchanged into the matching
 * property, and every property stays settable afterwards, so nothing is checked or derived here.
 */
using System;

namespace SqlItemQueue
{
    /// <summary>
    /// One row of the backup reports: a run of a job, its totals, its errors and its status.
    /// </summary>
    public class SQLiteReportItem
    {
        public SQLiteReportItem(Guid jobGuid, string start, string stop, uint full, uint files, ulong bytes, uint delErrors, uint shaErrors, ulong shaBytes, int status)
        {
            JobGuid = jobGuid;
            Start = start;
            Stop = stop;
            Full = full;
            Files = files;
            Bytes = bytes;
            DelErrors = delErrors;
            ShaErrors = shaErrors;
            ShaBytes = shaBytes;
            Status = status;
        }

        public Guid JobGuid { get; set; }
        /// <summary>
        /// Start and Stop keep the strings passed in, with no date parsing and no check that Stop
        /// follows Start.
        /// </summary>
        public string Start { get; set; }
        public string Stop { get; set; }
        public uint Full { get; set; }
        public uint Files { get; set; }
        public ulong Bytes { get; set; }
        public uint DelErrors { get; set; }
        public uint ShaErrors { get; set; }
        public ulong ShaBytes { get; set; }
        public int Status { get; set; }
    }
}
