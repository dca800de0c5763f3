/*
 * Finds which processes listen on a port, 53 by default. It reads the TCP listener and UDP owner
 * tables for IPv4 and IPv6 through iphlpapi and collects the owning PIDs into one set. Each PID is
 * then named from its process and, where the service control manager can say, from the active
 * Win32 services hosted in it. The result is null when the owner cannot be stated reliably, an
 * empty string when no socket holds the port, and otherwise one "name (PID n; services)" entry per
 * process.
 */
using System.Diagnostics;

namespace ZentaFen.Service;

internal static class Port53Inventory
{
    /// <summary>
    /// Windows values for the SC_MANAGER_ENUMERATE_SERVICE right, the SC_ENUM_PROCESS_INFO level,
    /// the SERVICE_WIN32 type mask, the SERVICE_ACTIVE state filter and ERROR_MORE_DATA.
    /// </summary>
    private const uint ScManagerEnumerateService = 0x0004;
    private const int ScEnumProcessInfo = 0;
    private const uint ServiceWin32 = 0x00000030;
    private const uint ServiceActive = 0x00000001;
    private const int ErrorMoreData = 234;

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", EntryPoint = "GetExtendedUdpTable")]
    private static extern uint GetExtendedUdpTable(
        nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
    private static extern uint GetExtendedTcpTable(
        nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool EnumServicesStatusEx(
        nint manager, int infoLevel, uint serviceType, uint serviceState, nint services,
        uint bufferSize, out uint bytesNeeded, out uint servicesReturned,
        ref uint resumeHandle, string? groupName);

    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);

    public static string? FindOwner(int targetPort = 53)
    {
        try
        {
            // One set serves all four tables, so a process listening on both TCP and UDP, or on
            // both address families, is reported once.
            var pids = new HashSet<int>();
            // Family 23 is the Windows value of AF_INET6.
            foreach (var family in new[] {2, 23}) // AF_INET, AF_INET6
                foreach (var tcp in new[] {false, true})
                    ReadTable(family, tcp, pids, targetPort);
            // An empty string, unlike null, means the tables were read and nothing holds the port.
            if (pids.Count == 0) return string.Empty;

            Dictionary<int, List<string>>? services = null;
            var owners = new List<string>();
            foreach (var pid in pids)
            {
                if (pid <= 0) continue;
                string name;
                // The process may have exited since the table was read, so a failed lookup falls
                // back to a placeholder name.
                try { using var p = Process.GetProcessById(pid); name = p.ProcessName; }
                catch { name = "неизвестный процесс"; }

                // The service map is built lazily on the first positive PID. A null result leaves
                // it null, so enumeration is tried again for the next PID.
                services ??= TryGetActiveServicesByPid();
                var isSvchost = name.Equals("svchost", StringComparison.OrdinalIgnoreCase);
                if (isSvchost && services is null)
                    return null; // Нельзя определить службу: не сообщать ложное «долгое состояние»
                var serviceDetail = string.Empty;
                if (services is not null && services.TryGetValue(pid, out var names) && names.Count > 0)
                    serviceDetail = "; службы: " + string.Join(", ", names);
                else if (isSvchost)
                    return null;
                owners.Add($"{name} (PID {pid}{serviceDetail})");
            }
            // For example, two owners give "a (PID 10); b (PID 20; службы: X, Y)".
            return string.Join("; ", owners);
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps each PID to the names of the active Win32 services running in it, or returns null if
    /// the manager cannot be opened or enumeration fails.
    /// </summary>
    internal static Dictionary<int, List<string>>? TryGetActiveServicesByPid()
    {
        var manager = OpenSCManager(null, null, ScManagerEnumerateService);
        if (manager == IntPtr.Zero) return null;
        try
        {
            uint resume = 0;
            // This first call passes no buffer only to learn the byte count needed.
            EnumServicesStatusEx(manager, ScEnumProcessInfo, ServiceWin32, ServiceActive,
                IntPtr.Zero, 0, out var needed, out _, ref resume, null);
            // Zero bytes needed means no active services, which gives an empty map rather than
            // null.
            if (needed == 0) return new();
            // The 4096 bytes of slack allow for services that start between the sizing call and
            // the real call.
            var bufferSize = needed + 4096;
            // On ERROR_MORE_DATA the buffer grows to the newly reported size plus slack. Any other
            // error, or three failed attempts, gives null.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)bufferSize);
                try
                {
                    // The resume handle is reset so that each attempt enumerates from the first
                    // service and does not continue a partial run.
                    resume = 0;
                    if (!EnumServicesStatusEx(manager, ScEnumProcessInfo, ServiceWin32, ServiceActive,
                        buffer, bufferSize, out needed, out var count, ref resume, null))
                    {
                        if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ErrorMoreData && needed > 0)
                        {
                            bufferSize = needed + 4096;
                            continue;
                        }
                        return null;
                    }
                    var result = new Dictionary<int, List<string>>();
                    // The entries form an array of fixed-size structs at the start of the buffer.
                    // Their name pointers point into the same buffer, so names must be copied
                    // before it is freed.
                    var itemSize = System.Runtime.InteropServices.Marshal.SizeOf<EnumServiceStatusProcess>();
                    for (uint index = 0; index < count; index++)
                    {
                        var item = System.Runtime.InteropServices.Marshal.PtrToStructure<EnumServiceStatusProcess>(
                            IntPtr.Add(buffer, (int)index * itemSize));
                        var pid = (int)item.StatusProcess.ProcessId;
                        if (pid <= 0 || item.ServiceName == IntPtr.Zero) continue;
                        var name = System.Runtime.InteropServices.Marshal.PtrToStringUni(item.ServiceName);
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        // One PID can collect several names, because a shared host process can run
                        // more than one service.
                        if (!result.TryGetValue(pid, out var names))
                        {
                            names = [];
                            result[pid] = names;
                        }
                        names.Add(name);
                    }
                    return result;
                }
                finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
            }
            return null;
        }
        catch { return null; }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// Adds to owners the PID of every row in one socket table whose local port equals targetPort.
    /// It throws if the table cannot be read consistently.
    /// </summary>
    private static void ReadTable(int family, bool tcp, HashSet<int> owners, int targetPort)
    {
        var size = 0;
        // The local function shares size with the caller, so each call both receives the allocated
        // length and reports the length needed.
        uint Read(nint buffer)
        {
            return tcp
                ? GetExtendedTcpTable(buffer, ref size, false, family, 3, 0) // TCP_TABLE_OWNER_PID_LISTENER
                : GetExtendedUdpTable(buffer, ref size, false, family, 1, 0); // UDP_TABLE_OWNER_PID
        }
        var status = Read(IntPtr.Zero);
        // Status 122 is ERROR_INSUFFICIENT_BUFFER, which is expected for the zero-size probe that
        // fills in size.
        if (status is not 0 and not 122)
            throw new InvalidOperationException("Socket table unavailable");
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The allocated length is kept apart because Read overwrites size.
            var allocated = size;
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(allocated);
            try
            {
                status = Read(buffer);
                // The call has already updated size, so the next attempt allocates the larger
                // table.
                if (status == 122) continue; // Таблица изменилась между вызовами
                if (status != 0)
                    throw new InvalidOperationException("Socket table unavailable");
                // Row layouts are as follows. IPv4 TCP has six 4-byte fields (24 bytes) with the
                // port at offset 8. IPv6 TCP has 16-byte addresses plus scope fields (56 bytes)
                // with the port at offset 20. IPv4 UDP has address, port and PID (12 bytes). IPv6
                // UDP has address, scope, port and PID (28 bytes). The PID is always the last 4
                // bytes.
                var rowSize = tcp ? (family == 2 ? 24 : 56) : (family == 2 ? 12 : 28);
                var portOffset = tcp ? (family == 2 ? 8 : 20) : (family == 2 ? 4 : 20);
                var count = System.Runtime.InteropServices.Marshal.ReadInt32(buffer);
                // The row count is bounded by the bytes allocated, so a bad count cannot read past
                // the buffer. For example, 1000 bytes of 28-byte rows allow at most 35 rows.
                if (count < 0 || count > (allocated - 4) / rowSize)
                    throw new InvalidOperationException("Invalid socket table");
                for (var i = 0; i < count; i++)
                {
                    var row = IntPtr.Add(buffer, 4 + i * rowSize);
                    var portValue = (ushort)System.Runtime.InteropServices.Marshal.ReadInt16(row, portOffset);
                    // Ports are stored in network byte order. Port 53 is stored as bytes 00 35,
                    // reads as 0x3500, and swaps back to 0x0035, which is 53.
                    var portNumber = ((portValue & 0xff) << 8) | (portValue >> 8);
                    if (portNumber == targetPort)
                        owners.Add(System.Runtime.InteropServices.Marshal.ReadInt32(row, rowSize - 4));
                }
                return;
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        throw new InvalidOperationException("Socket table changed");
    }

    /// <summary>
    /// Matches the native ENUM_SERVICE_STATUS_PROCESS layout: two string pointers followed by the
    /// process status. Marshal.SizeOf therefore gives the array stride.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal struct EnumServiceStatusProcess
    {
        public IntPtr ServiceName;
        public IntPtr DisplayName;
        public ServiceStatusProcess StatusProcess;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }
}
