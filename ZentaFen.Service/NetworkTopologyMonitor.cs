/*
 * Builds a text signature of the active network topology so that two captures can be compared for
 * changes.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace ZentaFen.Service;

public sealed record NetworkPath(
    string Id,
    bool Up,
    bool Loopback,
    string[] Addresses,
    string[] Gateways);

public static class NetworkTopology
{
    public static string Capture() => Signature(NetworkInterface.GetAllNetworkInterfaces().Select(adapter =>
    {
        var properties = adapter.GetIPProperties();
        return new NetworkPath(
            adapter.Id,
            adapter.OperationalStatus == OperationalStatus.Up,
            adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback,
            properties.UnicastAddresses.Select(x => x.Address.ToString()).ToArray(),
            properties.GatewayAddresses.Select(x => x.Address.ToString()).ToArray());
    }).ToArray());

    public static string Signature(IEnumerable<NetworkPath> paths) =>
        string.Join(";", paths.Where(x => x.Up && !x.Loopback).OrderBy(x => x.Id, StringComparer.Ordinal)
            .Select(x => FormattableString.Invariant($"{x.Id}:{string.Join(',', x.Addresses.Where(a => !IPAddress.TryParse(a, out var ip) || !IPAddress.IsLoopback(ip)).Order(StringComparer.Ordinal))}:{string.Join(',', x.Gateways.Order(StringComparer.Ordinal))}")));
}
