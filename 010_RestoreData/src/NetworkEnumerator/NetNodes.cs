/*
 * Walks the network neighbourhood depth-first and collects the remote names of resources whose
 * display type matches. EnumerateNetworkNodes clears mNodes and starts at the root with a null
 * parent. EnumerateNodes opens an enumeration, reads batches into one reusable buffer, and keeps
 * each matching name. It recurses into any other resource marked as a container. The returned list
 * is the object's own field, so a later call on the same object clears and refills it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BackupUtilities;

namespace RestoreData.NetworkEnumerator
{
    /// <summary>
    /// Walks the network neighbourhood (mpr WNetOpenEnum/WNetEnumResource) and lists the remote
    /// names of the nodes with the display type asked for, e.g. "\\SERVER" for servers.
    /// </summary>
    public class NetNodes
    {
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int NO_ERROR = 0;

        /// <summary>
        /// A class rather than a struct, so PtrToStructure can fill an existing instance.
        /// CharSet.Auto matches the Auto imports, so the string pointers are read with the same
        /// width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class NETRESOURCE
        {
            public NativeMethods.ResourceScope dwScope = 0;
            public NativeMethods.ResourceType dwType = 0;
            public NativeMethods.ResourceDisplayType dwDisplayType = 0;
            public NativeMethods.ResourceUsage dwUsage = 0;
            public string lpLocalName = null;
            public string lpRemoteName = null;
            public string lpComment = null;
            public string lpProvider = null;
        }

        /// <summary>
        /// AsAny lets a NETRESOURCE, or null for the network root, go through one parameter.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetOpenEnum(NativeMethods.ResourceScope dwScope, NativeMethods.ResourceType dwType, NativeMethods.ResourceUsage dwUsage,
            [MarshalAs(UnmanagedType.AsAny)][In] object lpNetResource, out IntPtr lphEnum);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

        [DllImport("mpr.dll")]
        private static extern int WNetCloseEnum(IntPtr hEnum);

        private List<string> mNodes = new List<string>();

        public List<string> EnumerateNetworkNodes(NativeMethods.ResourceScope scope, NativeMethods.ResourceType type,
            NativeMethods.ResourceUsage usage, NativeMethods.ResourceDisplayType displayType)
        {
            mNodes.Clear();
            EnumerateNodes(null, scope, type, usage, displayType);
            return mNodes;
        }

        /// <summary>
        /// Containers (domains, workgroups) are walked recursively; a failing branch is skipped.
        /// </summary>
        private void EnumerateNodes(NETRESOURCE parent, NativeMethods.ResourceScope scope, NativeMethods.ResourceType type,
            NativeMethods.ResourceUsage usage, NativeMethods.ResourceDisplayType displayType)
        {
            IntPtr handle = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                if (WNetOpenEnum(scope, type, usage, parent, out handle) != NO_ERROR)
                    return;

                // One 16 KB buffer per level, reused for every batch until the enumeration stops.
                int bufferSize = 16384;
                buffer = Marshal.AllocHGlobal(bufferSize);
                while (true)
                {
                    // -1 asks for as many entries as fit. On return, count holds how many were
                    // written.
                    int count = -1;
                    int size = bufferSize;
                    int result = WNetEnumResource(handle, ref count, buffer, ref size);
                    // ERROR_NO_MORE_ITEMS ends the loop normally. Any other error also ends this
                    // level with what it has so far.
                    if (result != NO_ERROR)
                        break;

                    IntPtr ptr = buffer;
                    for (int i = 0; i < count; i++)
                    {
                        NETRESOURCE nr = new NETRESOURCE();
                        Marshal.PtrToStructure(ptr, nr);
                        // Entries are packed at the front of the buffer, one struct size apart.
                        ptr = new IntPtr(ptr.ToInt64() + Marshal.SizeOf(typeof(NETRESOURCE)));

                        if (nr.dwDisplayType == displayType)
                        {
                            // A server can be reached through more than one container, so repeated
                            // names are kept once.
                            if (nr.lpRemoteName != null && !mNodes.Contains(nr.lpRemoteName))
                                mNodes.Add(nr.lpRemoteName);
                        }
                        else if ((nr.dwUsage & NativeMethods.ResourceUsage.RESOURCEUSAGE_CONTAINER) == NativeMethods.ResourceUsage.RESOURCEUSAGE_CONTAINER)
                        {
                            // The found entry becomes the parent, so WNetOpenEnum lists that
                            // container's children.
                            EnumerateNodes(nr, scope, type, usage, displayType);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // No network provider here: the list stays as far as it got.
            }
            finally
            {
                // Each recursion level frees its own buffer and closes its own handle, whether it
                // finished or threw.
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
                if (handle != IntPtr.Zero)
                    WNetCloseEnum(handle);
            }
        }
    }
}
