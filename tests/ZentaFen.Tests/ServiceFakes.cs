using ZentaFen.Core;
using ZentaFen.Service;

namespace ZentaFen.Tests;

/// <summary>
/// Records what the coordinator asks of the adapters instead of touching Windows.
/// </summary>
public sealed class FakeAdapters : IAdapterManager
{
    /// <summary>
    /// A single active IPv4-only adapter by default; tests replace the list to vary it.
    /// </summary>
    public List<AdapterDnsSnapshot> Active { get; set; } =
        [new("Ethernet", 4, true, true, ["192.0.2.53"], []) { InterfaceId = "6f1c2b1e-0000-4000-8000-000000000004", Ipv6Enabled = false }];
    public List<(AdapterDnsSnapshot[] Adapters, string Address)> Assigned { get; } = [];
    public List<(AdapterDnsSnapshot[] Adapters, string? Address)> Restored { get; } = [];
    public bool RestoreFails { get; set; }
    public bool UsesManagedDns { get; set; }
    public string? Vpn { get; set; }
    public int Sanitized { get; private set; }
    public Dictionary<string, int> StartValues { get; } = new(StringComparer.OrdinalIgnoreCase) { ["hns"] = 3, ["SharedAccess"] = 2 };
    public List<string> ServiceCalls { get; } = [];

    public Task<string?> GetListenAddressAsync(CancellationToken ct) => Task.FromResult<string?>("192.0.2.2");
    public Task<List<AdapterDnsSnapshot>> CaptureActiveAsync(CancellationToken ct) => Task.FromResult(Active.ToList());
    public Task AssignLocalAndFlushAsync(IEnumerable<AdapterDnsSnapshot> adapters, string address, CancellationToken ct)
    { lock (Assigned) Assigned.Add((adapters.ToArray(), address)); return Task.CompletedTask; }
    public Task RestoreAndVerifyAsync(IEnumerable<AdapterDnsSnapshot> adapters, string address, CancellationToken ct)
    {
        // Throws before recording, so a failed restore leaves Restored unchanged.
        if (RestoreFails) throw new InvalidOperationException("Windows не подтвердила восстановление DNS");
        Restored.Add((adapters.ToArray(), address));
        return Task.CompletedTask;
    }
    public Task<bool> UsesManagedDnsAsync(IEnumerable<int> indices, string address, CancellationToken ct) => Task.FromResult(UsesManagedDns);
    /// <summary>
    /// Both managed-DNS checks answer from the same flag.
    /// </summary>
    public Task<bool> AllUseManagedDnsAsync(IEnumerable<int> indices, string address, CancellationToken ct) => Task.FromResult(UsesManagedDns);
    public Task<DnsAdapterVerification> VerifyManagedDnsAsync(IEnumerable<AdapterDnsSnapshot> adapters, string ipv4Address, string ipv6Address, CancellationToken ct) =>
        Task.FromResult(new DnsAdapterVerification(true));
    public Task FlushCacheAsync(CancellationToken ct) => Task.CompletedTask;
    public Task<string?> FindPort53OwnerAsync(CancellationToken ct) => Task.FromResult<string?>("");
    public Task<string?> FindActiveVpnAsync(CancellationToken ct) => Task.FromResult(Vpn);
    public Task SanitizeDeadDnsAsync(CancellationToken ct) { Sanitized++; return Task.CompletedTask; }
    /// <summary>
    /// Only hns and SharedAccess are seeded, in any letter case; other names throw
    /// KeyNotFoundException.
    /// </summary>
    public int GetServiceStartValue(string name) => StartValues[name];
    public Task<bool> IsServiceRunningAsync(string name, CancellationToken ct) => Task.FromResult(true);
    /// <summary>
    /// Service actions are logged as text in call order so tests can assert the sequence.
    /// </summary>
    public Task SetServiceStartValueAsync(string name, int value, CancellationToken ct) { ServiceCalls.Add($"config {name} {value}"); return Task.CompletedTask; }
    public Task StopServiceAsync(string name, CancellationToken ct) { ServiceCalls.Add("stop " + name); return Task.CompletedTask; }
    public Task StartServiceAsync(string name, CancellationToken ct) { ServiceCalls.Add("start " + name); return Task.CompletedTask; }
}

/// <summary>
/// A proxy that "runs" in memory; Crash and Query raise its events as the real process would.
/// </summary>
public sealed class FakeProxy : IDnsProxyManager
{
    public event Action<DnsQueryEntry>? QueryObserved;
    public event Action? UnexpectedExit;
    public bool IsRunning { get; private set; }
    public string ListenAddress { get; private set; } = "127.0.0.1";
    public bool ListensOnIpv6 { get; private set; }
    public int Starts { get; private set; }
    public bool? LastUnlimitedTimeout { get; private set; }

    public Task StartAsync(ParsedUpstream upstream, string? address, IEnumerable<string>? bootstrap, CancellationToken ct,
        bool unlimitedDnsRequestTimeout = true, bool listenForIpv6 = false)
    {
        (IsRunning, ListenAddress, ListensOnIpv6, LastUnlimitedTimeout) = (true, address ?? "127.0.0.1", listenForIpv6, unlimitedDnsRequestTimeout);
        Starts++;
        return Task.CompletedTask;
    }

    public Task StopAsync() { IsRunning = false; return Task.CompletedTask; }
    /// <summary>
    /// IsRunning is false before handlers run, so they see a stopped proxy.
    /// </summary>
    public void Crash() { IsRunning = false; UnexpectedExit?.Invoke(); }
    public void Query(long id) => QueryObserved?.Invoke(new DnsQueryEntry(id, DateTimeOffset.Now, "www.example.com", "A", true, DnsProtocol.DnsOverTls, 5, null));
}

/// <summary>
/// Every probe answers through Health, so a test decides latency, refusal or timeout.
/// </summary>
public sealed class FakeProbe : IDnsProbe
{
    /// <summary>
    /// Defaults to 12 ms. Health runs before any task exists, so a throwing Health makes the probe
    /// call itself throw.
    /// </summary>
    public Func<long> Health { get; set; } = () => 12;
    public Task<long> ValidateUpstreamAsync(ParsedUpstream upstream, CancellationToken ct) => Task.FromResult(Health());
    public Task<long> TestLocalAsync(string host, CancellationToken ct, TimeSpan? timeoutDuration = null, string domain = "example.com") => Task.FromResult(Health());
    public Task<long> TestHealthAsync(string host, CancellationToken ct, TimeSpan? timeoutDuration = null) => Task.FromResult(Health());
    public Task<long> TestSystemResolverAsync(CancellationToken ct, TimeSpan? timeoutDuration = null) => Task.FromResult(Health());
}
