/*
 * Turns a user-entered DNS server string into a ParsedUpstream holding its protocol, port,
 * normalized resolver string and masked host. Parse takes one of two routes. Input with a scheme
 * goes through Uri and accepts only https (DoH) or tls/dot (DoT). Bare input is split into host
 * and optional port by hand, with bracketed IPv6 supported. Both routes share ValidateHost,
 * ValidatePort and FormatHost, and every rejection is a FormatException carrying a user-facing
 * message.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ZentaFen.Core;

public enum DnsProtocol
{
    PlainDns,
    DnsOverTls,
    DnsOverHttps
}

/// <summary>
/// Normalized is the resolver string handed to the proxy; MaskedDisplay is the host as shown to the
/// user and in logs.
/// </summary>
public sealed record ParsedUpstream(string Original, string Normalized, string Host, int Port, DnsProtocol Protocol, string MaskedDisplay);

public static partial class UpstreamParser
{
    public static ParsedUpstream Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new FormatException("Введите DNS-адрес");
        var value = input.Trim();
        if (value.Any(char.IsWhiteSpace)) throw new FormatException("Неверный формат DNS-адреса");
        if (value.StartsWith("dot://", StringComparison.OrdinalIgnoreCase)) value = "tls://" + value[6..];

        // A string containing :// that Uri cannot parse falls through to the bare route below,
        // where the hostname check rejects it.
        if (value.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            var scheme = uri.Scheme.ToLowerInvariant();
            if (scheme is not ("https" or "tls")) throw new FormatException("Поддерживаются схемы https://, tls:// и dot://");
            if (!string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrWhiteSpace(uri.Host))
                throw new FormatException("Неверный формат DNS-адреса");
            var protocol = scheme == "https" ? DnsProtocol.DnsOverHttps : DnsProtocol.DnsOverTls;
            var port = uri.IsDefaultPort ? protocol == DnsProtocol.DnsOverHttps ? 443 : 853 : uri.Port;
            ValidatePort(port); ValidateHost(uri.Host);
            // A DoH URL with no path gets /dns-query, and any other path is kept; DoT gets no
            // path.
            var path = protocol == DnsProtocol.DnsOverHttps ? uri.AbsolutePath is "/" or "" ? "/dns-query" : uri.AbsolutePath : "";
            // Query strings and fragments are not part of AbsolutePath, so they never reach the
            // resolver string.
            if (protocol == DnsProtocol.DnsOverTls && uri.AbsolutePath is not ("" or "/")) throw new FormatException("DoT-адрес не должен содержать путь");
            var resolverUri = protocol == DnsProtocol.DnsOverHttps ? $"https://{FormatHost(uri.Host)}:{port}{path}" : $"tls://{FormatHost(uri.Host)}:{port}";
            return new(input.Trim(), resolverUri, uri.Host, port, protocol, MaskHost(uri.Host));
        }

        var hostText = value;
        int? givenPort = null;
        // Bracketed IPv6 with an optional port: [2001:db8::1]:853 gives host 2001:db8::1 and port
        // 853, which the rule below turns into DoT.
        if (value.StartsWith('[')) {
            var close = value.IndexOf(']'); if (close < 0) throw new FormatException("Неверный IPv6-адрес");
            hostText = value.Substring(1, close - 1);
            if (close + 1 < value.Length) {
                // Anything after the closing bracket other than :port is rejected, e.g. [::1]x.
                if (value[close + 1] != ':' || !int.TryParse(value[(close + 2)..], out var ipv6Port)) throw new FormatException("Неверный порт DNS");
                givenPort = ipv6Port;
            }
        } else if (value.Count(c => c == ':') == 1) {
            var separator = value.LastIndexOf(':');
            if (!int.TryParse(value[(separator + 1)..], out var hostPort)) throw new FormatException("Неверный порт DNS");
            hostText = value[..separator]; givenPort = hostPort;
        }

        ValidateHost(hostText);
        if (givenPort is { } configuredPort) ValidatePort(configuredPort);
        var isIp = IPAddress.TryParse(hostText, out _);
        var resolvedProtocol = isIp ? DnsProtocol.PlainDns : DnsProtocol.DnsOverTls;
        // With no port given, an IP address becomes plain DNS on 53 and a hostname becomes DoT on
        // 853. An IP address given port 853 is DoT too.
        var resolvedPort = givenPort ?? (isIp ? 53 : 853);
        if (isIp && givenPort == 853) resolvedProtocol = DnsProtocol.DnsOverTls;
        var resolver = resolvedProtocol == DnsProtocol.DnsOverTls ? $"tls://{FormatHost(hostText)}:{resolvedPort}" : $"{FormatHost(hostText)}:{resolvedPort}";
        return new(input.Trim(), resolver, hostText, resolvedPort, resolvedProtocol, MaskHost(hostText));
    }

    private static void ValidateHost(string host)
    {
        // IP literals skip the hostname rules.
        if (IPAddress.TryParse(host, out _)) return;
        string ascii;
        // A trailing dot is dropped and internationalized names are converted to their ASCII form
        // before the pattern check; a mapping failure becomes the same FormatException.
        try { ascii = new IdnMapping().GetAscii(host.TrimEnd('.')); }
        catch { throw new FormatException("Неверный hostname DNS"); }
        if (!HostnameRegex().IsMatch(ascii)) throw new FormatException("Неверный hostname DNS");
    }
    private static void ValidatePort(int port) { if (port is < 1 or > 65535) throw new FormatException("Порт DNS должен быть от 1 до 65535"); }
    /// <summary>
    /// Brackets only IPv6 addresses, so host:port stays unambiguous in resolver strings.
    /// </summary>
    private static string FormatHost(string host) => IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + host + "]" : host;
    /// <summary>
    /// Only the first label is masked, and IP addresses are returned unchanged. Labels of up to 4
    /// characters become all stars ("dns" gives "***"). Labels of 5 to 9 characters keep 2
    /// characters at each end around at least 3 stars ("private.example" gives "pr***te.example").
    /// Labels of 10 or more keep 4 at each end ("dnsservice" gives "dnss***vice").
    /// </summary>
    public static string MaskHost(string host) => IPAddress.TryParse(host, out _) ? host : string.Join('.', host.Split('.').Select((label,index)=>index == 0 ? label.Length <= 4 ? new string('*', label.Length) : label[..(label.Length >= 10 ? 4 : 2)] + new string('*', Math.Max(3,label.Length - (label.Length >= 10 ? 8 : 4))) + label[^(label.Length >= 10 ? 4 : 2)..] : label));

    /// <summary>
    /// Each label is 1 to 63 letters, digits or inner hyphens, and the whole name is at most 253
    /// characters.
    /// </summary>
    [GeneratedRegex("^(?=.{1,253}$)(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\\.)*[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?$", RegexOptions.CultureInvariant)]
    private static partial Regex HostnameRegex();
}
