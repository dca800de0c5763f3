using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Lifecycle abstraction over the upstream DNS proxy process.
/// </summary>
public interface IDnsProxyManager
{
    /// <summary>
    /// Fires for each query the spawned DNS proxy observes.
    /// </summary>
    event Action<DnsQueryEntry>? QueryObserved;

    /// <summary>
    /// Fires when the DNS process exits without an intentional <see cref="StopAsync"/>.
    /// </summary>
    event Action? UnexpectedExit;

    /// <summary>True when the DNS proxy child process is currently alive.</summary>
    bool IsRunning { get; }

    /// <summary>
    /// DNS listen address of the proxy.
    /// </summary>
    string ListenAddress { get; }

    /// <summary>True when the running proxy is also listening on IPv6 loopback.</summary>
    bool ListensOnIpv6 { get; }

    /// <summary>
    /// Ensures the upstream DNS proxy process is running with the
    /// supplied configuration.
    /// </summary>
    /// <param name="upstream">Parsed upstream selection.</param>
    /// <param name="address">Optional DNS listen address.</param>
    /// <param name="bootstrap">Optional bootstrap server list.</param>
    Task StartAsync(ParsedUpstream upstream, string? address, IEnumerable<string>? bootstrap, CancellationToken ct,
        bool unlimitedDnsRequestTimeout = true, bool listenForIpv6 = false);

    /// <summary>
    /// Tears the spawned proxy down.
    /// </summary>
    Task StopAsync();
}
