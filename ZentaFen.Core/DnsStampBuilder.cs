using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZentaFen.Core;

/// <summary>Builds DNS stamps so a DoH/DoT server name is validated while network I/O uses a pinned IP.</summary>
public static class DnsStampBuilder {
    /// <summary>Creates a DNS stamp that conveys the validated hostname explicitly while dnsproxy uses a pinned bootstrap IP.</summary>
    public static string BuildPinned(ParsedUpstream upstream, IPAddress address) {
        if (upstream.Protocol is not (DnsProtocol.DnsOverHttps or DnsProtocol.DnsOverTls)) throw new ArgumentException("DNS stamp can only pin an encrypted upstream", nameof(upstream));
        // When the host is already an IP literal there is nothing to pin, so the normalized
        // upstream is returned.
        if (IPAddress.TryParse(upstream.Host, out _)) return upstream.Normalized;
        var defaultPort = upstream.Protocol == DnsProtocol.DnsOverHttps ? 443 : 853;
        var serverAddress = FormatAddress(address, upstream.Port, defaultPort);
        var hostname = upstream.Port == defaultPort ? upstream.Host : $"{upstream.Host}:{upstream.Port}";
        using var bytes = new MemoryStream();
        bytes.WriteByte((byte)(upstream.Protocol == DnsProtocol.DnsOverHttps ? 0x02 : 0x03));
        // The lone zero byte is the length of an empty hash list.
        bytes.Write(new byte[8]); WriteLengthPrefixed(bytes, serverAddress); bytes.WriteByte(0); WriteLengthPrefixed(bytes, hostname);
        // The path and query come from the normalized URL, e.g. "/dns-query".
        if (upstream.Protocol == DnsProtocol.DnsOverHttps) { var uri = new Uri(upstream.Normalized); WriteLengthPrefixed(bytes, uri.PathAndQuery); }
        return "sdns://" + Convert.ToBase64String(bytes.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    private static string FormatAddress(IPAddress address, int port, int defaultPort) {
        // IPv6 addresses are bracketed so that a port can follow them.
        var host = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        return port == defaultPort ? host : $"{host}:{port}";
    }
    private static void WriteLengthPrefixed(Stream output, string value) {
        // Each field has a one-byte length prefix, so values over 255 UTF-8 bytes are rejected.
        var data = Encoding.UTF8.GetBytes(value); if (data.Length > 255) throw new ArgumentOutOfRangeException(nameof(value), "DNS stamp field is too long");
        output.WriteByte((byte)data.Length); output.Write(data);
    }
}
