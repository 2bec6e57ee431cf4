using System.IO;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace BackupUtilities
{
    // How a file travels through the backup write queue
    public enum FilePieceType
    {
        SmallFile,
        FirstPiece,
        Piece,
        LastPiece,
        LinkFile
    }

    /// <summary>
    /// One file, or one piece of a file, queued for the backup writer. Fields, because the writer
    /// passes some of them by reference.
    /// </summary>
    public class FileQueueItem
    {
        public string FullSrcName;
        public string FullDstName;
        public ulong FileSize;
        public FileAttributes FileAttributes;
        public FILETIME CreationTime;
        public FILETIME LastAccessTime;
        public FILETIME LastWriteTime;
        public uint NumberOfLinks;
        public uint FileIndexLow;
        public uint FileIndexHigh;
        public FilePieceType PieceType;
        // Rented from the reader's buffer pool; the writer gives it back
        public byte[] BufferPool;
        public int BufferSize;
    }
}
