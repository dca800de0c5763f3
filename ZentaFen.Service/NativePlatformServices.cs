/*
 * Finds the network adapters that carry a default route, records their DNS setup, points their DNS
 * at given local addresses through the Windows per-interface DNS API, and checks that only those
 * servers remain. DefaultRouteInterfaces reads the routing table into a set of interface indexes.
 * TryCaptureActive keeps the adapters that are up, not excluded and in that set, and reads their
 * static NameServer values from the registry. The resulting AdapterDnsSnapshot list feeds both
 * TryAssignLocal and TryVerify. TryAssignLocal resolves every adapter before the first write and
 * reads each value back after writing it. TryVerify compares the live DNS addresses with the
 * target addresses.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// All public methods catch their own failures and report them as null (or as a thrown exception
/// when TryCaptureActive is strict), so callers must check the result.
/// </summary>
public static class NativeAdapterReads
{
    // GetIpForwardTable2: primary interface нужно определять из routing table,
    // а не из интерфейса, у которого просто есть список DNS-серверов.
    private static readonly Regex Excluded = new("Radmin|Hamachi|VirtualBox|VMware|Hyper-V|Bluetooth|VPN|Wintun|WireGuard|OpenVPN|Xray|Tailscale|ZeroTier|TAP|Sing-box|Amnezia|Outline", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A family of 0 asks for both IPv4 and IPv6 rows in one table.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpForwardTable2(ushort family, out nint table);
    [DllImport("iphlpapi.dll")]
    private static extern void FreeMibTable(nint table);
    // Layouts follow the stable MIB_IPFORWARD_TABLE2 ABI; the returned table
    // is released with FreeMibTable after the list has been copied.
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    private struct SockaddrInet
    {
        [FieldOffset(0)]
        public ushort Family;
        /// <summary>
        /// The uint field gives the struct 4-byte alignment, which IpPrefix and RouteRow depend on
        /// for their padding.
        /// </summary>
        [FieldOffset(4)]
        public uint Alignment;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IpPrefix
    {
        public SockaddrInet Address;
        public byte Length;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RouteTable
    {
        /// <summary>
        /// The row array starts at First's offset, not directly after Count, because RouteRow
        /// begins with a ulong and needs 8-byte alignment.
        /// </summary>
        public uint Count;
        public RouteRow First;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RouteRow
    {
        public ulong Luid;
        /// <summary>
        /// This is the interface index that InterfaceIndex reads from the adapter's IPv4 or IPv6
        /// properties, so the two can be compared.
        /// </summary>
        public uint Index;
        public IpPrefix Destination;
        public SockaddrInet NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public uint Protocol;
        public byte Loopback;
        public byte Autoconfigure;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public uint Origin;
    }

    /// <summary>
    /// Returns each interface index that has a default route in either family; an interface routed
    /// for both families appears once. A non-zero status becomes a Win32Exception.
    /// </summary>
    public static HashSet<int> DefaultRouteInterfaces()
    {
        uint status = GetIpForwardTable2(0, out nint table);
        if (status != 0) throw new Win32Exception(unchecked((int)status));
        try
        {
            int count = Marshal.ReadInt32(table);
            // A count outside this range is treated as a corrupt table rather than driving the row
            // loop.
            if (count is < 0 or > 1_000_000) throw new InvalidDataException("Invalid route table");
            int rowsOffset = Marshal.OffsetOf<RouteTable>(nameof(RouteTable.First)).ToInt32();
            int rowSize = Marshal.SizeOf<RouteRow>();
            var result = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<RouteRow>(
                    nint.Add(table, checked(rowsOffset + i * rowSize)));
                if (row.Destination.Length == 0 &&
                    row.Destination.Address.Family is (ushort)AddressFamily.InterNetwork or (ushort)AddressFamily.InterNetworkV6)
                    result.Add(checked((int)row.Index));
            }
            return result;
        }
        finally
        {
            FreeMibTable(table);
        }
    }

    /// <summary>
    /// Returns a non-empty list or null. With strict set to true, the same failures (routing table,
    /// missing GUID, missing registry key, no routed adapter) throw instead.
    /// </summary>
    public static List<AdapterDnsSnapshot>? TryCaptureActive(bool strict = false)
    {
        try
        {
            var routed = DefaultRouteInterfaces();
            var snapshots = new List<AdapterDnsSnapshot>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters are skipped if either the name or the description matches the exclusion
                // pattern.
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    Excluded.IsMatch(adapter.Name) || Excluded.IsMatch(adapter.Description)) continue;
                var properties = adapter.GetIPProperties();
                int index = InterfaceIndex(adapter, properties);
                // An adapter with neither IPv4 nor IPv6 gets index -1, which no route row can
                // produce, so it is skipped here.
                if (!routed.Contains(index)) continue;
                // The GUID is needed both for the registry key path and for the DNS API calls in
                // NativeDnsSettings.
                if (!Guid.TryParse(adapter.Id, out Guid guid))
                    throw new InvalidOperationException("Interface has no stable GUID");

                // The "B" format adds braces, which matches how the interface subkeys are named.
                using var ipv4Key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid.ToString("B"));
                using var ipv6Key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\" + guid.ToString("B"));
                bool ipv6 = adapter.Supports(NetworkInterfaceComponent.IPv6);
                // The IPv6 key is required only when the adapter supports IPv6.
                if (ipv4Key is null || (ipv6 && ipv6Key is null))
                    throw new InvalidOperationException(
                        $"Registry unavailable: v4={ipv4Key is not null}, v6={ipv6Key is not null}, ipv6={ipv6}");
                // An empty or missing NameServer means no static servers. The two
                // IsNullOrWhiteSpace flags record that case per family.
                string? ipv4 = ipv4Key.GetValue("NameServer") as string;
                string? ipv6Values = ipv6Key?.GetValue("NameServer") as string;
                // InterfaceId is stored without braces; TryVerify strips braces on both sides
                // before comparing.
                snapshots.Add(new AdapterDnsSnapshot(
                    adapter.Name, index, string.IsNullOrWhiteSpace(ipv4), string.IsNullOrWhiteSpace(ipv6Values),
                    Servers(ipv4, properties.DnsAddresses, AddressFamily.InterNetwork),
                    Servers(ipv6Values, properties.DnsAddresses, AddressFamily.InterNetworkV6))
                { InterfaceId = guid.ToString("D"), Ipv6Enabled = ipv6 });
            }
            if (snapshots.Count == 0) throw new InvalidOperationException("No routed adapters found");
            return snapshots;
        }
        catch when (!strict) { return null; }
    }

    private static string[] Servers(string? configured, IEnumerable<IPAddress> liveServers, AddressFamily family)
    {
        if (!string.IsNullOrWhiteSpace(configured))
            return Regex.Split(configured.Trim(), @"[\s,;]+").Where(x => x.Length > 0).ToArray();
        // An empty registry entry means that the adapter uses DHCP DNS.
        return liveServers.Where(x => x.AddressFamily == family).Select(x => x.ToString()).ToArray();
    }

    /// <summary>
    /// Prefers the IPv4 index, then IPv6, else -1. Unlike GetIndex, exceptions propagate to the
    /// caller.
    /// </summary>
    private static int InterfaceIndex(NetworkInterface adapter, IPInterfaceProperties properties) =>
        adapter.Supports(NetworkInterfaceComponent.IPv4) ? properties.GetIPv4Properties().Index :
        adapter.Supports(NetworkInterfaceComponent.IPv6) ? properties.GetIPv6Properties().Index : -1;

    /// <summary>
    /// Returns success only when no alerts were raised; the alerts are joined with "; ". Any
    /// exception, including an unparsable target address, yields null.
    /// </summary>
    public static DnsAdapterVerification? TryVerify(
        IEnumerable<AdapterDnsSnapshot> expected, string ipv4, string ipv6)
    {
        try
        {
            var live = NetworkInterface.GetAllNetworkInterfaces();
            var alerts = new List<string>();
            foreach (var saved in expected)
            {
                // Matches by GUID when the snapshot has one, otherwise falls back to the interface
                // index.
                var found = live.FirstOrDefault(item => string.IsNullOrWhiteSpace(saved.InterfaceId)
                    ? InterfaceIndex(item, item.GetIPProperties()) == saved.InterfaceIndex
                    : string.Equals(item.Id.Trim('{', '}'), saved.InterfaceId.Trim('{', '}'),
                        StringComparison.OrdinalIgnoreCase));
                // A vanished adapter is reported and checking moves on to the rest.
                if (found is null) { alerts.Add($"Сетевой адаптер «{saved.InterfaceAlias}» больше не найден"); continue; }
                var servers = found.GetIPProperties().DnsAddresses;
                if (!Matches(servers, AddressFamily.InterNetwork, ipv4))
                    alerts.Add($"На адаптере «{saved.InterfaceAlias}» сохранился посторонний IPv4 DNS");
                // IPv6 is checked only for snapshots that require IPv6 DNS, so other adapters may
                // keep any IPv6 resolvers.
                if (saved.RequiresIpv6Dns)
                {
                    if (!found.Supports(NetworkInterfaceComponent.IPv6))
                        alerts.Add($"IPv6 отключён на адаптере «{saved.InterfaceAlias}»");
                    if (!Matches(servers, AddressFamily.InterNetworkV6, ipv6))
                        alerts.Add($"На адаптере «{saved.InterfaceAlias}» сохранился посторонний IPv6 DNS");
                }
            }
            return new(alerts.Count == 0, alerts.Count == 0 ? string.Empty : string.Join("; ", alerts));
        }
        catch { return null; }
    }

    private static bool Matches(IEnumerable<IPAddress> servers, AddressFamily family, string target)
    {
        var familyServers = servers.Where(x => x.AddressFamily == family).ToArray();
        return familyServers.Length == 1 && familyServers[0].Equals(IPAddress.Parse(target));
    }
}

// Documented Windows DNS API. It changes per-interface DNS settings directly
// through iphlpapi and verifies them by reading them back.
internal static class NativeDnsSettings
{
    /// <summary>
    /// These values match the Windows DNS_INTERFACE_SETTINGS version and DNS_SETTING flag
    /// constants.
    /// </summary>
    internal const uint Version1 = 1;
    internal const ulong FlagIpv6 = 0x1;
    internal const ulong FlagNameServer = 0x2;

    /// <summary>
    /// Strings are marshalled as Unicode pointers for the set call. Fields not selected by Flags
    /// stay null or zero and are left unchanged by Windows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DnsInterfaceSettings
    {
        public uint Version;
        public ulong Flags;
        public string Domain;
        public string NameServer;
        public string SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLLMNR;
        public uint QueryAdapterName;
        public string ProfileNameServer;
    }

    // Separate marshalling from DnsInterfaceSettings: reading this structure
    // returns Windows-owned zero-terminated buffers which must be released by
    // FreeInterfaceDnsSettings.
    internal struct RawDnsInterfaceSettings
    {
        public uint Version;
        public ulong Flags;
        public nint Domain;
        public nint NameServer;
        public nint SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLLMNR;
        public uint QueryAdapterName;
        public nint ProfileNameServer;
    }

    [DllImport("iphlpapi.dll", EntryPoint = "SetInterfaceDnsSettings")]
    private static extern uint SetInterfaceDnsSettingsNative(
        Guid interfaceGuid, ref DnsInterfaceSettings settings);
    [DllImport("iphlpapi.dll", EntryPoint = "GetInterfaceDnsSettings")]
    private static extern uint GetInterfaceDnsSettingsNative(
        Guid interfaceGuid, ref RawDnsInterfaceSettings settings);
    [DllImport("iphlpapi.dll", EntryPoint = "FreeInterfaceDnsSettings")]
    private static extern void FreeInterfaceDnsSettingsNative(
        ref RawDnsInterfaceSettings settings);

    /// <summary>
    /// Flags choose the IPv4 or IPv6 settings. Returns false on a non-zero status, a missing API or
    /// any exception, and true with the text otherwise.
    /// </summary>
    public static bool TryReadNameServer(Guid interfaceGuid, bool ipv6, out string? nameServer)
    {
        nameServer = null;
        try
        {
            // The free function must only be called after a successful query.
            var current = new RawDnsInterfaceSettings { Version = Version1, Flags = ipv6 ? FlagIpv6 : 0 };
            uint status = GetInterfaceDnsSettingsNative(interfaceGuid, ref current);
            if (status != 0) return false;
            try
            {
                // A null pointer becomes an empty string, so "no servers" is still a successful
                // read and is kept distinct from a failed query.
                nameServer = current.NameServer == IntPtr.Zero ? string.Empty :
                    Marshal.PtrToStringUni(current.NameServer);
                return true;
            }
            finally
            {
                FreeInterfaceDnsSettingsNative(ref current);
            }
        }
        catch (EntryPointNotFoundException) { return false; }
        catch { return false; }
    }

    /// <summary>
    /// Works in two phases. If any adapter cannot be resolved, or lacks IPv6 when IPv6 DNS is
    /// required, nothing is written. The write phase stops at the first failing adapter, and
    /// adapters already processed keep their new settings. failureReason carries a short code,
    /// sometimes with the alias, status or read-back value appended.
    /// </summary>
    public static bool TryAssignLocal(
        IEnumerable<AdapterDnsSnapshot> adapters, string ipv4Address, string ipv6Address,
        out string? failureReason)
    {
        failureReason = null;
        try
        {
            var expected = adapters.ToArray();
            if (expected.Length == 0) { failureReason = "empty_adapters"; return false; }
            var live = NetworkInterface.GetAllNetworkInterfaces();
            // Prepare the complete adapter set before the first DLL call.
            var resolved = new List<(Guid Id, AdapterDnsSnapshot Snapshot)>(expected.Length);
            foreach (var adapter in expected)
            {
                NetworkInterface? found = null;
                Guid guid = Guid.Empty;
                // A valid stored GUID is matched directly; otherwise the adapter is found by
                // interface index and its GUID is taken from the live adapter.
                if (!string.IsNullOrWhiteSpace(adapter.InterfaceId) &&
                    Guid.TryParse(adapter.InterfaceId, out Guid parsedGuid))
                {
                    guid = parsedGuid;
                    found = live.FirstOrDefault(item => Guid.TryParse(item.Id, out Guid value) &&
                        value == parsedGuid);
                }
                else
                {
                    found = live.FirstOrDefault(item => GetIndex(item) == adapter.InterfaceIndex);
                    if (found is not null && Guid.TryParse(found.Id, out Guid parsed)) guid = parsed;
                }
                // The Guid.Empty check also catches an index match whose Id is not a GUID.
                if (found is null || guid == Guid.Empty)
                { failureReason = "adapter_not_found:" + adapter.InterfaceAlias; return false; }
                if (adapter.RequiresIpv6Dns && !found.Supports(NetworkInterfaceComponent.IPv6))
                { failureReason = "ipv6_disabled:" + adapter.InterfaceAlias; return false; }
                resolved.Add((guid, adapter));
            }

            foreach (var item in resolved)
            {
                var ipv4 = new DnsInterfaceSettings
                {
                    Version = Version1, Flags = FlagNameServer, NameServer = ipv4Address
                };
                uint status = SetInterfaceDnsSettingsNative(item.Id, ref ipv4);
                if (status != 0) { failureReason = "set_v4_error:" + status; return false; }
                // The read-back must equal the single target after trimming, compared
                // case-insensitively. For example, " FD00::1 " matches "fd00::1", while a list of
                // two servers fails.
                if (!TryReadNameServer(item.Id, false, out string? readBack) ||
                    !string.Equals(readBack?.Trim(), ipv4Address, StringComparison.OrdinalIgnoreCase))
                { failureReason = "verify_v4_readback:" + readBack; return false; }

                // Preserve unrelated per-interface IPv6 resolvers when an IPv6
                // route is not part of the managed profile.
                if (item.Snapshot.RequiresIpv6Dns)
                {
                    var ipv6 = new DnsInterfaceSettings
                    {
                        Version = Version1, Flags = FlagIpv6 | FlagNameServer,
                        NameServer = ipv6Address
                    };
                    status = SetInterfaceDnsSettingsNative(item.Id, ref ipv6);
                    if (status != 0) { failureReason = "set_v6_error:" + status; return false; }
                    if (!TryReadNameServer(item.Id, true, out readBack) ||
                        !string.Equals(readBack?.Trim(), ipv6Address, StringComparison.OrdinalIgnoreCase))
                    { failureReason = "verify_v6_readback:" + readBack; return false; }
                }
            }
            return true;
        }
        catch (EntryPointNotFoundException) { failureReason = "api_unavailable"; return false; }
        catch (Exception ex) { failureReason = ex.GetType().Name; return false; }
    }

    /// <summary>
    /// Returns -1 on any exception, so one faulty adapter does not abort the index lookup in
    /// TryAssignLocal.
    /// </summary>
    private static int GetIndex(NetworkInterface adapter)
    {
        try
        {
            var properties = adapter.GetIPProperties();
            return adapter.Supports(NetworkInterfaceComponent.IPv4) ? properties.GetIPv4Properties().Index :
                adapter.Supports(NetworkInterfaceComponent.IPv6) ? properties.GetIPv6Properties().Index : -1;
        }
        catch { return -1; }
    }
}
