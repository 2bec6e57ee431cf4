using BackupUtilities;

namespace BackupSettings.Model
{
    /// <summary>
    /// Data object to store backup schedule settings and pass between interop/API calls.
    /// </summary>
    public class BackupSchedule
    {
        /// <summary>
        /// These are plain public fields, not properties, so WPF bindings cannot target them.
        /// </summary>
        public string name;
        public BackupConfig.JobScheduleType type;
        public ulong fullBackupMask;
        public int triggerCount;
        public int[] triggers;
    }
}
