using System.Runtime.InteropServices;

namespace Zenmelio.Capture;

/// <summary>
/// Finds the game's UDP ports without injecting, attaching or writing to its memory.
/// </summary>
public static class GamePorts
{
    public const string GameProcessName = "SpiritVale";
    private const int AfInet = 2;
    private const int UdpTableOwnerPid = 1;
    private const uint ErrorInsufficientBuffer = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(
        nint table, ref int size, bool order, int addressFamily, int tableClass, uint reserved);

    /// <summary>
    /// Every game process. A crash followed by a reconnect may leave more than one running, and
    /// the replacement connects from a different port rather than reusing the old one.
    /// </summary>
    public static IReadOnlyList<int> GameProcessIds()
    {
        var processes = System.Diagnostics.Process.GetProcessesByName(GameProcessName);
        try
        {
            return processes.Select(process => process.Id).ToArray();
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    public static IReadOnlySet<ushort> UdpPortsOf(IReadOnlyCollection<int> processIds)
    {
        var ports = new HashSet<ushort>();
        if (processIds.Count == 0)
        {
            return ports;
        }

        foreach (var (port, pid) in UdpTable())
        {
            if (processIds.Contains(pid))
            {
                ports.Add(port);
            }
        }

        return ports;
    }

    /// <summary>Yields (local port, owning process id) for every UDP endpoint on the machine.</summary>
    private static IEnumerable<(ushort Port, int ProcessId)> UdpTable()
    {
        var size = 0;
        GetExtendedUdpTable(0, ref size, false, AfInet, UdpTableOwnerPid, 0);
        if (size <= 0) yield break;

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            uint result;

            // A socket opened since the sizing call grows the table, and the new size comes back.
            while ((result = GetExtendedUdpTable(buffer, ref size, false, AfInet, UdpTableOwnerPid, 0)) == ErrorInsufficientBuffer)
            {
                buffer = Marshal.ReAllocHGlobal(buffer, size);
            }

            if (result != 0)
            {
                yield break;
            }

            var count = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf<UdpRowOwnerPid>();
            for (var i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<UdpRowOwnerPid>(buffer + 4 + i * rowSize);
                var port = (ushort)(((row.LocalPort & 0xFF) << 8) | ((row.LocalPort >> 8) & 0xFF));
                yield return (port, (int)row.OwningPid);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UdpRowOwnerPid
    {
        public uint LocalAddr;
        public uint LocalPort;
        public uint OwningPid;
    }
}
