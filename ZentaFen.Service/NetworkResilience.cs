/*
 * Classifies errors as temporary and decides when a run of disconnect failures has lasted long
 * enough to justify a fallback.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace ZentaFen.Service;

public sealed class DnsResponseException(int responseCode, string message)
    : IOException(message)
{ public int ResponseCode { get; } = responseCode; }

public static class NetworkResilience
{
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan FallbackDelay = TimeSpan.FromSeconds(90);
    public const int ConnectionTimeoutMs = 120000;

    /// <summary>
    /// Only response codes 2 and 3 count as temporary; other codes do not.
    /// </summary>
    public static bool IsTemporary(Exception error) =>
        error is TimeoutException or SocketException or HttpRequestException or
            DnsResponseException { ResponseCode: 2 or 3 };
    /// <summary>
    /// For example, 3 failures over a 90-second outage give true, while 2 failures, or 3 failures
    /// over 89 seconds, give false.
    /// </summary>
    public static bool ShouldFallback(bool disconnect, int failures, TimeSpan outage) =>
        disconnect && failures >= 3 && outage >= FallbackDelay;
}
