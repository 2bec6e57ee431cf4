/*
 * Lists one server's shares: NetShareEnum fills a buffer it allocates with a packed array of
 * SHARE_INFO_1 entries. EnumNetShares copies each entry into a managed list, then returns the
 * buffer with NetApiBufferFree. A call that succeeds, or reports ERROR_MORE_DATA, yields the
 * entries that came back in that one call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RestoreData.NetworkEnumerator
{
    /// <summary>
    /// Lists the shares of one server (netapi32 NetShareEnum, level 1).
    /// </summary>
    public class GetNetShares
    {
        public const uint STYPE_DISKTREE = 0;
        private const int MAX_PREFERRED_LENGTH = -1;
        private const int NERR_Success = 0;
        private const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// The sequential Unicode layout matches the native entry, so PtrToStructure turns each
        /// string pointer into a .NET string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string serverName, int level, out IntPtr bufPtr, int prefMaxLen,
            out int entriesRead, out int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The server is named as in the network tree, e.g. "\\SERVER". An error gives an empty list.
        /// </summary>
        public List<SHARE_INFO_1> EnumNetShares(string server)
        {
            List<SHARE_INFO_1> shares = new List<SHARE_INFO_1>();
            IntPtr buffer = IntPtr.Zero;
            int entriesRead = 0;
            int totalEntries = 0;
            int resumeHandle = 0;
            try
            {
                // MAX_PREFERRED_LENGTH (-1) lets the API size the buffer to hold as many entries
                // as it can.
                int result = NetShareEnum(server, 1, out buffer, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, ref resumeHandle);
                if (result == NERR_Success || result == ERROR_MORE_DATA)
                {
                    IntPtr ptr = buffer;
                    for (int i = 0; i < entriesRead; i++)
                    {
                        shares.Add((SHARE_INFO_1)Marshal.PtrToStructure(ptr, typeof(SHARE_INFO_1)));
                        // The entries sit back to back, so each one starts one struct size after
                        // the previous.
                        ptr = new IntPtr(ptr.ToInt64() + Marshal.SizeOf(typeof(SHARE_INFO_1)));
                    }
                }
            }
            finally
            {
                // The API allocated the buffer, so it goes back through NetApiBufferFree, even
                // when reading an entry threw.
                if (buffer != IntPtr.Zero)
                    NetApiBufferFree(buffer);
            }
            return shares;
        }
    }
}
