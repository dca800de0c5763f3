using System;
using System.Threading;
using System.Threading.Tasks;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Abstraction over the DNS health probes so the health/recovery logic can
/// be unit-tested without sending real packets.
/// </summary>
public interface IDnsProbe
{
    Task<long> ValidateUpstreamAsync(ParsedUpstream upstream, CancellationToken ct);
    /// <summary>
    /// Queries example.com unless another domain is given; a null timeout leaves the time limit to
    /// the implementation.
    /// </summary>
    Task<long> TestLocalAsync(string host, CancellationToken ct, TimeSpan? timeoutDuration = null, string domain = "example.com");
    Task<long> TestHealthAsync(string host, CancellationToken ct, TimeSpan? timeoutDuration = null);
    /// <summary>
    /// Unlike the other probes it takes no host.
    /// </summary>
    Task<long> TestSystemResolverAsync(CancellationToken ct, TimeSpan? timeoutDuration = null);
}
