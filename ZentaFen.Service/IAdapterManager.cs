/*
 * Declares the operations the service needs for adapter DNS and Windows services. They cover
 * capturing adapter DNS settings, pointing adapters at a local address and restoring them, and
 * checking whether adapters use a managed address. They also cover flushing the DNS cache, looking
 * for a port 53 owner, an active VPN or dead DNS entries, and reading or changing the start value
 * and running state of named services.
 */
using ZentaFen.Core;

namespace ZentaFen.Service;

public interface IAdapterManager
{
    Task<string?> GetListenAddressAsync(CancellationToken ct);
    Task<List<AdapterDnsSnapshot>> CaptureActiveAsync(CancellationToken ct);
    Task AssignLocalAndFlushAsync(IEnumerable<AdapterDnsSnapshot> adapters, string address, CancellationToken ct);
    Task RestoreAndVerifyAsync(IEnumerable<AdapterDnsSnapshot> adapters, string address, CancellationToken ct);
    Task<bool> UsesManagedDnsAsync(IEnumerable<int> indices, string address, CancellationToken ct);
    Task<bool> AllUseManagedDnsAsync(IEnumerable<int> indices, string address, CancellationToken ct);
    /// <summary>
    /// Unlike the other address checks, this one takes separate IPv4 and IPv6 addresses and returns
    /// a verification object instead of a bool.
    /// </summary>
    Task<DnsAdapterVerification> VerifyManagedDnsAsync(
        IEnumerable<AdapterDnsSnapshot> adapters, string ipv4Address, string ipv6Address, CancellationToken ct);
    Task FlushCacheAsync(CancellationToken ct);
    Task<string?> FindPort53OwnerAsync(CancellationToken ct);
    Task<string?> FindActiveVpnAsync(CancellationToken ct);
    Task SanitizeDeadDnsAsync(CancellationToken ct);
    int GetServiceStartValue(string name);
    Task<bool> IsServiceRunningAsync(string name, CancellationToken ct);
    Task SetServiceStartValueAsync(string name, int value, CancellationToken ct);
    Task StopServiceAsync(string name, CancellationToken ct);
    Task StartServiceAsync(string name, CancellationToken ct);
}
