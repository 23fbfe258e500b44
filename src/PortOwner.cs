using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace BridgeTray;

/// <summary>
/// The process listening on a TCP port, and the session it runs in.
/// </summary>
static class PortOwner
{
    public sealed record Owner(int Pid, string? Name, int SessionId);

    const int AF_INET = 2;
    /// <summary>
    /// Table class 3 asks for listening sockets only, each with its owning pid.
    /// </summary>
    const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    const uint ERROR_INSUFFICIENT_BUFFER = 122;

    [StructLayout(LayoutKind.Sequential)]
    struct MIB_TCPROW_OWNER_PID
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    static extern uint GetExtendedTcpTable(nint pTcpTable, ref int pdwSize,
        bool bOrder, int ulAf, int tableClass, uint reserved);

    /// <summary>
    /// The listener on <paramref name="port"/>, or null when nothing is listening.
    /// </summary>
    public static Owner? Find(int port)
    {
        foreach (var pid in ListenerPids(port))
        {
            string? name = null;
            var session = -1;
            try
            {
                using var process = Process.GetProcessById(pid);
                name = process.ProcessName;
                session = process.SessionId;
            }
            catch
            {
                // Reported all the same, so the caller can still see that something holds the
                // port even when it cannot ask which executable does.
            }
            // The first match wins; with several listeners only one is reported. A session of -1
            // means the process could not be inspected.
            return new Owner(pid, name, session);
        }
        return null;
    }

    /// <summary>
    /// Pids with an IPv4 TCP listener on this port, restricted to loopback and the
    /// unspecified address.
    /// </summary>
    static List<int> ListenerPids(int port)
    {
        var matches = new List<int>();
        var size = 0;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The first call, with no buffer, only reports the size needed.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_LISTENER, 0);
            if (size <= 0) return matches;
            size += 16 * Marshal.SizeOf<MIB_TCPROW_OWNER_PID>(); // Headroom against a connection landing between the two calls

            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                var result = GetExtendedTcpTable(ptr, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_LISTENER, 0);
                // If the table grew beyond the padding, it is sized again, up to three tries;
                // after that an empty list is returned.
                if (result == ERROR_INSUFFICIENT_BUFFER) continue;
                if (result != 0) return matches;

                var count = Marshal.ReadInt32(ptr);
                var rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
                // The table begins with a 4-byte row count, followed by packed rows.
                var row = ptr + 4;
                for (var i = 0; i < count; i++, row += rowSize)
                {
                    var r = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(row);
                    // The port sits in the low 16 bits in network order; for example, stored
                    // 0x901F swaps to 0x1F90, which is 8080.
                    if ((ushort)IPAddress.NetworkToHostOrder((short)(r.LocalPort & 0xFFFF)) != port) continue;
                    // 0x0100007F for 127.0.0.1, 0 for the unspecified address.
                    if (r.LocalAddr == 0x0100007F || r.LocalAddr == 0) matches.Add((int)r.OwningPid);
                }
                return matches;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        return matches;
    }
}
