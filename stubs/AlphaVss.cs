// Stands in for AlphaVSS (Alphaleonis.Win32.Vss), the Volume Shadow Copy Service wrapper, which
// is not served as a package. Only the members the server uses are here. No snapshot can be
// made here: the factory answers that VSS is not available, so the callers' error path runs.
using System;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType
    {
        Unknown = 0,
        Full = 1,
        Incremental = 2,
        Differential = 3,
        Log = 4,
        Copy = 5,
        Other = 6
    }

    public class VssSnapshotProperties
    {
        public Guid SnapshotId { get; set; }
        public Guid SnapshotSetId { get; set; }
        public long SnapshotsCount { get; set; }
        public string SnapshotDeviceObject { get; set; }
        public string OriginalVolumeName { get; set; }
        public string OriginatingMachine { get; set; }
        public int Status { get; set; }
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bcdXml);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        void GatherWriterMetadata();
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public interface IVssFactory
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public class VssFactoryProvider
    {
        public static VssFactoryProvider Default { get; } = new VssFactoryProvider();

        public IVssFactory GetVssFactory()
        {
            throw new NotSupportedException("The Volume Shadow Copy Service is not available on this system.");
        }
    }
}
