/*
 * Takes a Volume Shadow Copy Service (VSS) snapshot for one backup job and gives the backup engine
 * access to it. InitializeShadowCopy opens a VSS backup session and adds each qualifying source
 * volume of the job to one snapshot set. It then creates the snapshot and stores each volume's
 * snapshot device path in a hashtable keyed by drive letter. ShadowCopyErrorList passes that
 * hashtable to the backup engine, which copies the files listed in the Snapshot SQLite database,
 * and DisposeShadowCopy deletes the set and releases the session. mShadowDrivesHash, mVssBc and
 * mGuidSnapshotSet are set only by InitializeShadowCopy, so it has to run before the other
 * instance methods.
 */
namespace BackupServer
{
    using System.Collections;

    using static BackupEngine.BackupObject;

    using BackupUtilities;
    using BackupUtilities.Shared;

    using Alphaleonis.Win32.Filesystem;

    using Alphaleonis.Win32.Vss;

    using SqlItemQueue;

    using System;
    using System.Runtime.InteropServices;

    public class ShadowCopy
    {
        /// <summary>
        /// Static, so it is shared by every instance, and each new ShadowCopy replaces the logger
        /// for all of them.
        /// </summary>
        static Logging mLog;

        /// <summary>
        /// Maps a drive letter (char) to its ShadowDriveGuids entry; it is recreated on each
        /// InitializeShadowCopy call.
        /// </summary>
        private Hashtable mShadowDrivesHash;

        // vss backupjob - we need to keep these around
        private IVssBackupComponents mVssBc;

        /// <summary>
        /// Read only by IsShadowCopyNeeded; InitializeShadowCopy and ShadowCopyErrorList use the
        /// jobGuid passed to them instead.
        /// </summary>
        private Guid mJobGuid = Guid.Empty;
        /// <summary>
        /// Returned by StartSnapshotSet and used for every DeleteSnapshotSet call; it stays
        /// Guid.Empty if initialization fails before StartSnapshotSet.
        /// </summary>
        private Guid mGuidSnapshotSet = Guid.Empty;

        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        public ShadowCopy(Guid jobGuid)
        {
            mLog = new Logging(Logging.LogFile.ServerLog);

            mLog.LogText("ShadowCopy: Constructor");

            mJobGuid = jobGuid;
        }

        /// <summary>
        /// A lazy iterator over the hashtable, so values come in hash order, not drive order.
        /// Because the loop at the end of InitializeShadowCopy assigns shadowPath on the yielded
        /// items, they are references to the stored objects, and those updates are what the backup
        /// engine later sees.
        /// </summary>
        public IEnumerable GetShadowVolumes()
        {
            foreach (DictionaryEntry entry in mShadowDrivesHash)
            {
                yield return (ShadowDriveGuids) entry.Value;
            }
        }

        /// <summary>
        /// Counts files over the whole job, not per volume; only fileTotal decides the answer, and
        /// the size and error totals are ignored.
        /// </summary>
        public bool IsShadowCopyNeeded()
        {
            uint fileTotal = 0;
            ulong sizeTotal = 0;
            uint errorTotal = 0;

            SQLiteFiles sqlUtilityObject = new SQLiteFiles(SqlDatabaseType.Snapshot, mLog);

            sqlUtilityObject.GetFileTotalsForJob(mJobGuid, ref fileTotal, ref sizeTotal, ref errorTotal);

            if (fileTotal != 0)
            {
                mLog.LogText("IsShadowCopyNeeded: YES!");

                return true;
            }

            mLog.LogText("IsShadowCopyNeeded: NO!");

            return false;
        }

        /// <summary>
        /// Initializes the shadow copy.
        /// </summary>
        /// <returns>true == shadow copy created; false == error.</returns>
        public bool InitializeShadowCopy(Guid jobGuid, bool retryOsOnly)
        {
            // Any exception not handled by an inner catch lands in the outer catch, which deletes
            // the snapshot set, disposes the session and returns false instead of rethrowing.
            try
            {
                mShadowDrivesHash = new Hashtable();

                // check vss services
                BackupServer.CheckShadowCopyServices();

                var vssImplementation = VssFactoryProvider.Default.GetVssFactory();

                Console.WriteLine(@"Initializing VssBackupComponents object");
                mLog.LogText("Initializing VssBackupComponents object");

                mVssBc = vssImplementation.CreateVssBackupComponents();

                mVssBc.InitializeForBackup(null);

                Console.WriteLine(@"Setting backup state");
                mLog.LogText("Setting backup state");

                // we don't want bootable exclude
                mVssBc.SetBackupState(false, true, VssBackupType.Full, false);

                Console.WriteLine(@"Waiting for VSS writers to return their metadata");
                mLog.LogText("Waiting for VSS writers to return their metadata");

                mVssBc.GatherWriterMetadata();

                Console.WriteLine(@"Starting snapshot set");
                mLog.LogText("Starting snapshot set");

                mGuidSnapshotSet = mVssBc.StartSnapshotSet();

                // The first character of the Windows folder path, for example 'C' for C:\Windows,
                // identifies the OS volume for the system-backup rules below.
                char drive = GetSpecialFolderPath.GetWindowsFolder()[0];
                int driveIndex = 0;

                // One slot per letter A to Z; driveIndex is the next free slot and counts the
                // volumes added.
                var mShadowDriveList = new ShadowDriveGuids[26];

                // add all required volumes to shadow copy set
                // keep track of drives we have already tried to add to the shadow copy set
                byte[] driveArray = new byte[26];

                char driveLetter;
                Guid guidSingleShadowCopy;

                // An exception here only stops adding further volumes; the snapshot is still
                // prepared and created with the volumes added so far.
                try
                {
                    // we do not add FAT volumes, they seem to cause VSS problems
                    foreach (BackupConfig.ItemData backupItemEntry in mBackupConfig.GetBackupJobItems(jobGuid))
                    {
                        if (backupItemEntry.mSourcePath != null)
                        {
                            // Only an uppercase letter passes the range check below, so an item
                            // such as "d:\data" adds no volume.
                            driveLetter = backupItemEntry.mSourcePath[0];

                            if ((driveLetter >= 'A') && (driveLetter <= 'Z'))
                            {
                                // Contains("FAT") excludes FAT, FAT32 and exFAT volumes alike; a
                                // letter already marked in driveArray is skipped so it is not
                                // added twice.
                                if (!(new Alphaleonis.Win32.Filesystem.DriveInfo(driveLetter + ":\\").DriveFormat.Contains("FAT")) && (driveArray[driveLetter - 'A'] == 0))
                                {
                                    // In a system backup the OS volume takes the else branch and
                                    // is added with no file-count check, even when retryOsOnly is
                                    // true. Every other volume is skipped on a retry, so a retry
                                    // of a system backup snapshots only the OS volume, and a retry
                                    // of any other backup adds none.
                                    if (!mBackupConfig[jobGuid].Schedule.IsSystemBackup || (driveLetter != drive))
                                    {
                                        if (retryOsOnly)
                                        {
                                            continue;
                                        }

                                        // create shadow copy of any drive, but only if there are files
                                        //    in the SQLite files database, this way we avoid empty drives
                                        // get file total for this drive letter
                                        uint fileTotal = 0;

                                        var sqlUtilityObject = new SQLiteFiles(SqlDatabaseType.Snapshot, mLog);

                                        sqlUtilityObject.GetFileTotalsForJobVolume(driveLetter + ":\\", jobGuid, ref fileTotal);

                                        // The letter is marked before the decision below, so an
                                        // excluded volume or one that later fails to be added is
                                        // not checked again for another item.
                                        driveArray[driveLetter - 'A'] = 1;

                                        // Example: D:\ with 0 files in the database and no
                                        // D:\Boot\BCD is excluded; a boot partition with 0 files
                                        // but a BCD store is still added.
                                        if ((fileTotal == 0) && !File.Exists(driveLetter + ":\\Boot\\BCD"))
                                        {
                                            // log exclusion of volume
                                            mLog.LogText("Volume excluded from shadow copy=" + driveLetter + ":");

                                            continue;
                                        }

                                        mLog.LogText("Volume added to shadow copy=" + driveLetter + ": -> file total=" + fileTotal.ToString());
                                    }
                                    else
                                    {
                                        mLog.LogText("System volume added to shadow copy=" + driveLetter + ":");
                                    }

                                    // Set before AddToSnapshotSet, so the flag is true even if
                                    // adding this volume then fails.
                                    mBackupConfig[jobGuid].isShadowCopyNeeded = true;

                                    // add volume and return snapshot guid
                                    guidSingleShadowCopy = Guid.Empty;

                                    try
                                    {
                                        // Guid.Empty as provider id lets VSS choose the provider
                                        // for the volume.
                                        guidSingleShadowCopy = mVssBc.AddToSnapshotSet(driveLetter + ":\\", Guid.Empty);
                                    }
                                    catch (Exception excGetSnapshotGuid)
                                    {
                                        mLog.LogError("Exception Adding Volume: " + driveLetter + ": -> " + excGetSnapshotGuid.Message);

                                        // A volume that cannot be added gets no hashtable entry,
                                        // so no shadow path exists for it.
                                        continue;
                                    }

                                    mShadowDriveList[driveIndex] = new ShadowDriveGuids();
                                    mShadowDriveList[driveIndex].shadowGuid = guidSingleShadowCopy;
                                    mShadowDriveList[driveIndex].OrigDrive = driveLetter;

                                    mShadowDrivesHash.Add(driveLetter, mShadowDriveList[driveIndex]);

                                    driveIndex++;

                                    Console.WriteLine(@"Adding Volume " + driveLetter + ":\\ to Snapshot Set -> path=" + guidSingleShadowCopy.ToString());
                                    mLog.LogText("Adding Volume " + driveLetter + ":\\ to Snapshot Set -> path=" + guidSingleShadowCopy.ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception backupVolumeExc)
                {
                    mLog.LogError(@"Backup job iteration exception eror=" + backupVolumeExc.Message);
                }

                Console.WriteLine(@"Informing VSS writers that they should prepare for a backup");
                mLog.LogText("Informing VSS writers that they should prepare for a backup");

                // VSS requires this order: writers are told to prepare, and only then is the
                // snapshot set created.
                mVssBc.PrepareForBackup();

                Console.WriteLine(@"Tell VSS to create the actual volume shadow copy");
                mLog.LogText("Tell VSS to create the actual volume shadow copy");

                mVssBc.DoSnapshotSet();

                Console.WriteLine(@"Get and save the virtual path created for each shadow copy volume");
                mLog.LogText("Get and save the virtual path created for each shadow copy volume");

                foreach (ShadowDriveGuids entry in GetShadowVolumes())
                {
                    // Cleared first so an entry whose properties cannot be read is left with an
                    // empty path rather than an earlier value.
                    entry.shadowPath = string.Empty;

                    if (entry.shadowGuid != Guid.Empty)
                    {
                        VssSnapshotProperties snapshotProperties = null;

                        // get shadow snapshot path
                        try
                        {
                            snapshotProperties = mVssBc.GetSnapshotProperties(entry.shadowGuid);

                            // The trailing backslash makes the device object usable as a volume
                            // root, so a relative path can be appended directly.
                            entry.shadowPath = snapshotProperties.SnapshotDeviceObject + "\\";
                        }
                        catch (Exception getSnapshotGuidExc)
                        {
                            mLog.LogText("GetSnapshotProperties: Exception error=" + getSnapshotGuidExc.Message);

                            // in a system backup we continue with the other partitions,
                            // only the OS drive fails the backup thread
                            if ((entry.OrigDrive != drive) && mBackupConfig[jobGuid].Schedule.IsSystemBackup)
                            {
                                continue;
                            }

                            // The rethrow reaches the outer catch, so an OS-volume failure, or any
                            // failure in a non-system backup, discards the whole snapshot set and
                            // returns false.
                            throw getSnapshotGuidExc;
                        }

                        // Guarded separately so a failure while logging the properties does not
                        // abort an otherwise usable snapshot.
                        try
                        {
                            mLog.LogText("Shadow guid   =" + entry.shadowGuid.ToString());
                            mLog.LogText("Shadow path   =" + entry.shadowPath);
                            mLog.LogText("Shadow machine=" + snapshotProperties.OriginatingMachine);
                            mLog.LogText("Shadow volume =" + snapshotProperties.OriginalVolumeName);
                            mLog.LogText("Shadow count  =" + snapshotProperties.SnapshotsCount);
                            mLog.LogText("Shadow copy ID=" + snapshotProperties.SnapshotId);
                            mLog.LogText("Shadow set ID =" + snapshotProperties.SnapshotSetId);
                            mLog.LogText("Shadow status =" + snapshotProperties.Status);
                            mLog.LogText("");
                        }
                        catch (Exception logShadowException)
                        {
                            mLog.LogText("GetSnapshotProperties logging exception error=" + logShadowException.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("InitializeShadowCopy Exception: " + ex.Message);
                // Logs the HRESULT of the exception, which for VSS failures carries the VSS error
                // code.
                mLog.LogError("InitializeShadowCopy Exception Error#: " + Marshal.GetHRForException(ex));

                // If the failure came before mVssBc was created, this call and Dispose below
                // throw, and the empty catches swallow those exceptions.
                try
                {
                    mLog.LogText("Deleting Snapshot Set.");

                    mVssBc.DeleteSnapshotSet(mGuidSnapshotSet, true);
                }
                catch (Exception)
                {
                    // don't catch delete exception we want to catch the parent exception for the error handler
                }

                try
                {
                    mVssBc.Dispose();
                }
                catch (Exception)
                {
                    // don't catch dispose exception we want to catch the parent exception for the error handler
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the snapshot set and releases the VSS backup components.
        /// </summary>
        public void DisposeShadowCopy()
        {
            try
            {
                Console.WriteLine(@"Deleting Snapshot Set.");
                mLog.LogText("Deleting Snapshot Set.");
                mVssBc.DeleteSnapshotSet(mGuidSnapshotSet, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"DisposeShadowCopy Exception: " + ex.Message);

                mLog.LogError("DisposeShadowCopy Exception: " + ex.Message);
            }

            mVssBc.Dispose();
        }

        /// <summary>
        /// Copies the files of the error list from the shadow copy.
        /// </summary>
        public int ShadowCopyErrorList(Guid jobGuid, bool copySpecialFolders, ref uint fileTotal, ref ulong byteTotal, ref uint fileErrors, ref ulong byteErrors)
        {
            int exceptionResult = 0;

            try
            {
                Console.WriteLine(@"Shadow copying error list.");
                mLog.LogText("Shadow copying error list.");

                // Receives the engine's found count but is never read after the call.
                uint fileFound = 0;

                // Hands the engine the drive-letter map built by InitializeShadowCopy; the ref
                // totals are passed straight through to the caller.
                BackupServer.mBackupEngine.BackupSqlListWithShadowCopy(SqlDatabaseType.Snapshot, jobGuid, copySpecialFolders,
                                                          ref fileTotal, ref byteTotal, ref fileFound, ref fileErrors, ref byteErrors, mShadowDrivesHash);
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"ShadowCopyErrorList Exception: " + ex.Message);

                mLog.LogError("ShadowCopyErrorList Exception: " + ex.Message);

                exceptionResult = Marshal.GetHRForException(ex);

                try
                {
                    Console.WriteLine(@"Deleting Snapshot Set.");
                    mLog.LogText("Deleting Snapshot Set.");
                    mVssBc.DeleteSnapshotSet(mGuidSnapshotSet, true);
                }
                catch (Exception)
                {
                    // don't catch delete exception we want to catch the parent exception for the error handler
                }

                mVssBc.Dispose();
            }

            return exceptionResult;
        }
    }
}
