using System;
using System.Net;
using System.Runtime.InteropServices;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Finds which process owns a local TCP port by reading the owner-PID TCP tables, IPv4 first
    /// and then IPv6. Returns 0 when no row matches or when a table cannot be read.
    /// </summary>
    public static class PidLookupUtils
    {
        /// <summary>
        /// The native API takes these as positional integers, so members must not be reordered or
        /// inserted. TCP_TABLE_OWNER_PID_ALL has to stay at 5.
        /// </summary>
        public enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        // IP        version.
        private const int AF_INET = 2;    // IP_v4
        /// <summary>
        /// 23 is the Windows address family value for IPv6.
        /// </summary>
        private const int AF_INET6 = 23;  // IP_v6

        /// <summary>
        /// Gets PID from port - IP version independent
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static int GetPidFromPort(int port)
        {
            // Try listing PID using IP version 4
            int pid = GetPidInternal(port, AF_INET);
            // 0 means the IPv4 table had no match, so a port bound only on IPv6 is still found by
            // the second lookup.
            if (pid > 0)
            {
                return pid;
            }

            // Try listing PID using IP version 6
            return GetPidInternal(port, AF_INET6);
        }

        /// <summary>
        /// The return value is the Win32 error code itself: 0 means success and 122 means
        /// ERROR_INSUFFICIENT_BUFFER.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

        /// <summary>
        /// Gets PID based on port number and IP version
        /// </summary>
        /// <param name="port">TCP socket port number</param>
        /// <param name="ipVersion">IP version</param>
        /// <returns>PID number otherwise 0</returns>
        private static int GetPidInternal(int port, int ipVersion)
        {
            int tcpTableSize = 0;
            // The first call passes no buffer and a size of 0 only to learn the required size,
            // which is written back into tcpTableSize.
            int result = GetExtendedTcpTable(IntPtr.Zero, ref tcpTableSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

            // We can ignore ERROR_INSUFFICIENT_BUFFER here - we know we don't have an appropriate buffer.
            if (result != 0 && result != 122)
            {
                return 0;
            }

            // Allocate buffer and list tcp connections again.
            IntPtr tcpTable = Marshal.AllocHGlobal(tcpTableSize);
            try
            {
                // If the table grows between the two calls, this call fails with 122 and the
                // method returns 0 without retrying.
                result = GetExtendedTcpTable(tcpTable, ref tcpTableSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                if (result != 0)
                {
                    return 0;
                }

                // Read number of entries of PID owner table
                int entryCountOfPidOwnerTable = Marshal.ReadInt32(tcpTable);

                // IP version 4
                // The structure MIB_TCPROW_OWNER_PID contains all the TCP connection/port information. The details of this structure is given below.
                // typedef struct _MIB_TCPROW_OWNER_PID
                // {
                //     DWORD dwState;
                //     DWORD dwLocalAddr;
                //     DWORD dwLocalPort;
                //     DWORD dwRemoteAddr;
                //     DWORD dwRemotePort;
                //     DWORD dwOwningPid;
                // } MIB_TCPROW_OWNER_PID, *PMIB_TCPROW_OWNER_PID;

                // IP version 6
                // The structure MIB_TCP6ROW_OWNER_PID is exactly analogous to the MIB_TCPROW_OWNER_PID, except that addresses are represented as arrays of bytes.
                // typedef struct _MIB_TCP6ROW_OWNER_PID {
                //     UCHAR ucLocalAddr[16];
                //     DWORD dwLocalScopeId;
                //     DWORD dwLocalPort;
                //     UCHAR ucRemoteAddr[16];
                //     DWORD dwRemoteScopeId;
                //     DWORD dwRemotePort;
                //     DWORD dwState;
                //     DWORD dwOwningPid;
                // } MIB_TCP6ROW_OWNER_PID, * PMIB_TCP6ROW_OWNER_PID;

                // Tcp table is just an array of these structures
                IntPtr rowPtr = (IntPtr)((long)tcpTable + 4); // 4 bytes per int32
                int pid;
                // IPv4 row: six DWORDs give 24 bytes, with the local port at offset 8 and the PID
                // at offset 20. IPv6 row: 16+4+4+16+4+4+4+4 gives 56 bytes, with the local port at
                // 20 and the PID at 52. Any ipVersion other than AF_INET uses the IPv6 layout.
                int sizeOfRowInBytes = ipVersion == AF_INET ? 24 : 56; // In x bytes
                int portOffsetInBytes = ipVersion == AF_INET ? 8 : 20;
                int pidOffsetInBytes = ipVersion == AF_INET ? 20 : 52;
                // Only the local port is compared, and the first matching row wins. The port sits
                // in the low 16 bits in network order. For example, port 9833 (0x2669) is stored
                // as bytes 26 69, read as 0x6926, and swapped back to 0x2669.
                for (int i = 0; i < entryCountOfPidOwnerTable; ++i)
                {
                    // Convert the network byte order to host byte order
                    if ((ushort)IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(rowPtr, portOffsetInBytes)) == port)
                    {
                        // Read the owning PID of this row.
                        pid = Marshal.ReadInt32(rowPtr, pidOffsetInBytes);
                        // Returning inside try still runs the finally block, so the buffer is
                        // freed.
                        return pid;
                    }
                    rowPtr = (IntPtr)((long)rowPtr + sizeOfRowInBytes);
                }
                // Did not find pid
                // Maybe client get session with a session host, but
                // some unknown reason and side process hold this listening port.
                // And we try to use this port; however,
                // we will cannot find the PID.
            }
            finally
            {
                // Freeing here covers every exit path after the allocation, including the early
                // returns.
                Marshal.FreeHGlobal(tcpTable);
            }
            return 0;
        }
    }
}
