using System.Collections.Generic;

namespace ZentaFen.Core;

/// <summary>
/// One message shape serves every command; fields a command does not use stay null or zero.
/// </summary>
public sealed class BackendRequest
{
    /// <summary>
    /// A request that sets no command carries "status".
    /// </summary>
    public string Command { get; set; } = "status";
    public string? Address { get; set; }
    public string? ConfigurationSource { get; set; }
    public long SinceId { get; set; }
    public AppSettings? Settings { get; set; }
}

public sealed class BackendResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public ServiceStatus Status { get; set; }
    public List<DnsQueryEntry>? Queries { get; set; }
    public AppSettings? Settings { get; set; }
    public string? Address { get; set; }
    public string? ConfigurationSource { get; set; }
}

public static class BackendPipe
{
    /// <summary>
    /// The service's named pipe. Each connection carries one request: a JSON line of
    /// BackendRequest in ClientJson.Options, answered by one JSON line of BackendResponse.
    /// </summary>
    public const string Name = "ZentaFen.Dns.Backend";
}
