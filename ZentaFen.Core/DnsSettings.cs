/*
 * Defines the data a DNS service keeps about network adapters, user preferences and its own state,
 * plus the status it reports. AdapterDnsSnapshot records one adapter's IPv4 and IPv6 DNS servers
 * and whether each family is automatic. WithoutLoopbackDns builds a copy with loopback servers
 * removed, and a family with no servers left becomes automatic. Static helpers decide whether a
 * server string is unusable as DNS by checking it against fixed address ranges and the machine's
 * live interface addresses. ServicePersistentState groups the snapshots with AppSettings and lists
 * of services the app stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace ZentaFen.Core;

/// <summary>
/// The positional members come from the constructor; InterfaceId, Ipv6Enabled and the legacy flags
/// are init-only extras with fixed JSON names.
/// </summary>
public sealed record AdapterDnsSnapshot(
    string InterfaceAlias,
    int InterfaceIndex,
    bool AutomaticV4,
    bool AutomaticV6,
    string[] Ipv4Servers,
    string[] Ipv6Servers)
{
    /// <summary>
    /// Менять / возвращать DNS только у этих адаптеров (snapshot без других строк из machine-only state).
    /// </summary>
    [JsonPropertyName("interfaceId")]
    public string InterfaceId { get; init; }

    [JsonPropertyName("ipv6Enabled")]
    public bool? Ipv6Enabled { get; init; }

    /// <summary>
    /// Only an explicit false opts out, so a null Ipv6Enabled still counts as needing IPv6 DNS.
    /// </summary>
    [JsonIgnore] public bool RequiresIpv6Dns => Ipv6Enabled != false;

    // Legacy naming retained for backward compatibility only.
    [JsonPropertyName("dhcpV4")]
    public bool? LegacyDhcpV4 { get; init; }

    [JsonPropertyName("dhcpV6")]
    public bool? LegacyDhcpV6 { get; init; }

    [JsonIgnore] public bool EffectiveAutomaticV4 => AutomaticV4 || LegacyDhcpV4 == true || Ipv4Servers.Length == 0;
    [JsonIgnore] public bool EffectiveAutomaticV6 => AutomaticV6 || LegacyDhcpV6 == true || Ipv6Servers.Length == 0;

    /// <summary>
    /// Return static DNS only when the original adapter actually had static DNS.
    /// Automatic adapters are intentionally left on DHCP; removing loopback can leave
    /// us with no DNS, and empty static DNS creates the dns.msftncsi.com/NCSI timeout
    /// family that the integrity harness treats as a failure.
    /// </summary>
    public AdapterDnsSnapshot WithoutLoopbackDns()
    {
        static string[] Filter(string[] servers) =>
            [.. servers.Where(value => !(IPAddress.TryParse(value, out IPAddress? parsed) && IPAddress.IsLoopback(parsed)))];

        string[] ipv4 = Filter(Ipv4Servers);
        string[] ipv6 = Filter(Ipv6Servers);
        return this with
        {
            Ipv4Servers = ipv4,
            Ipv6Servers = ipv6,
            AutomaticV4 = EffectiveAutomaticV4 || ipv4.Length == 0,
            AutomaticV6 = EffectiveAutomaticV6 || ipv6.Length == 0
        };
    }

    /// <summary>
    /// Matches loopback or any unicast address on any interface; an exception while enumerating is
    /// swallowed and gives false.
    /// </summary>
    public static bool IsLocalMachineAddress(IPAddress addr) {
        try {
            if (IPAddress.IsLoopback(addr)) return true;
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces()) {
                foreach (var u in n.GetIPProperties().UnicastAddresses)
                    if (u.Address.Equals(addr)) return true;
            }
        } catch {
        }
        return false;
    }

    /// <summary>Невалидные / туннельные / только локальные DNS-записи не «чистим» — иначе адаптер перестаёт доверять DHCP-DNS.</summary>
    public static bool IsInvalidOrTunnelDnsV4(string? ip) {
        if (string.IsNullOrWhiteSpace(ip)) return true;
        // An IPv6 address passed here is treated as invalid, because only the InterNetwork family
        // is accepted.
        if (!IPAddress.TryParse(ip.Trim(), out var addr) || addr.AddressFamily != AddressFamily.InterNetwork) return true;
        var b = addr.GetAddressBytes();
        // Rejects 0.x.x.x, 127.x.x.x, link-local 169.254.x.x, 10.255.255.x and the broadcast
        // 255.255.255.255.
        if (b[0] == 0) return true;
        if (b[0] == 127) return true;
        if (b[0] == 169 && b[1] == 254) return true;
        if (b[0] == 10 && b[1] == 255 && b[2] == 255) return true;
        if (b[0] == 255 && b[1] == 255 && b[2] == 255 && b[3] == 255) return true;
        // This enumerates every network interface on each call.
        if (IsLocalMachineAddress(addr)) return true;
        return false;
    }

    public static bool IsInvalidOrTunnelDnsV6(string? ip) {
        if (string.IsNullOrWhiteSpace(ip)) return true;
        if (!IPAddress.TryParse(ip.Trim(), out var addr) || addr.AddressFamily != AddressFamily.InterNetworkV6) return true;
        // IPv6None is the unspecified address "::".
        if (IPAddress.IPv6Loopback.Equals(addr) || IPAddress.IPv6None.Equals(addr)) return true;
        // Link-local addresses are fe80::/10 and deprecated site-local addresses are fec0::/10.
        if (addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal) return true;
        if (IsLocalMachineAddress(addr)) return true;
        return false;
    }
}

public sealed class AppSettings
{
    public bool StartWithWindows { get; set; } = true;
    public bool AutoConnect { get; set; } = true;
    public bool RestoreAfterSleep { get; set; } = true;
    public bool NotifyAfterRestore { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool NotifyConnectionChanges { get; set; } = true;
    public string Theme { get; set; } = "System";
    /// <summary>
    /// This is the default maximum number of query entries.
    /// </summary>
    public int MaxQueryEntries { get; set; } = 5000;
    public bool DisconnectOnPoorNetwork { get; set; }
    public string TechnicalLogLevel { get; set; } = "Information";
    public bool StartMinimized { get; set; }
    public bool PreventAutomaticSleep { get; set; }
    public bool SaveQueryLog { get; set; }
}

/// <summary>
/// Each collection starts empty rather than null, so callers can add to it without checking.
/// </summary>
public sealed class ServicePersistentState
{
    public string? LastUpstream { get; set; }
    public string ConfigurationSource { get; set; } = "unknown";
    public DnsProtocol? LastProtocol { get; set; }
    public string? LocalDnsAddress { get; set; }
    public bool WasConnected { get; set; }
    public bool WasConnectedBeforeSleep { get; set; }
    public int QueryLogFormatVersion { get; set; }
    public List<AdapterDnsSnapshot> AdapterSnapshots { get; set; } = [];
    public List<string> ServicesStoppedByApp { get; set; } = [];
    public List<string> ServicesRunningBeforeStop { get; set; } = [];
    public Dictionary<string, int> ServiceStartValuesBeforeStop { get; set; } = [];
    public AppSettings Settings { get; set; } = new();
}

/// <summary>
/// Only State and StatusText are required; every other field has a default.
/// </summary>
public sealed record ServiceStatus(
    ConnectionState State,
    string StatusText,
    string? MaskedUpstream = null,
    DnsProtocol? Protocol = null,
    long? LatencyMs = null,
    long QueryCount = 0,
    DateTimeOffset? LastSuccess = null,
    string? Error = null,
    bool NotifyRestoreSucceeded = false,
    DnsHealthState Health = DnsHealthState.Unknown,
    DateTimeOffset? LastHealthCheck = null,
    DateTimeOffset? LastHealthSuccess = null,
    int ConsecutiveHealthFailures = 0);
