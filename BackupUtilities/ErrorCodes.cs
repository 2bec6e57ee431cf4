namespace BackupUtilities
{
    /// <summary>
    /// Errors a run reports (backup reports status, launcher messages); 0 is success.
    /// </summary>
    public enum ErrorCodes
    {
        OK = 0,
        Cancelled = 0x20000001,
        NoDeviceConnected,
        SourceDriveNotConnected,
        BootUpdateFailed,
        VHD_HOST_CAPACITY_ERROR,
        BackupJob_VhdHostInvalid,
        EncryptDecryptionFailed,
        EncryptPasswordNotOnFile,
        SetupEncryptPasswordMissing
    }

    /// <summary>
    /// What the device library's calls answer: CONTINUE when the step succeeded.
    /// </summary>
    public enum CALLBACK_RETURN : uint
    {
        CONTINUE = 0,
        CANCEL = 1,
        ERROR = 2
    }

    /// <summary>
    /// The state of a VHD in the VHD list (stored as its number, which 008 reads as hex: one
    /// digit). 008's model says Available for Detached and NotAvailable for NotFound, and counts
    /// a VHD as available when it has the Attached or the Available bit.
    /// </summary>
    public enum VhdAttachStatus : uint
    {
        Unknown = 0,
        Attached = 1,
        ATTACHED = Attached,
        VHD_ATTACHED = Attached,
        Detached = 2,
        DETACHED = Detached,
        Available = Detached,
        Attaching = 3,
        ATTACHING = Attaching,
        Detaching = 4,
        DetachedNoData = 5,
        NotFound = 8,
        NotAvailable = NotFound,
        DetachedWithData = 9
    }
}
