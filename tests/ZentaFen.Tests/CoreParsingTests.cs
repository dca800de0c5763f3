using System.Text;
using ZentaFen.Core;

namespace ZentaFen.Tests;

public class UpstreamParserTests
{
    [Theory]
    [InlineData("https://dns.example", "https://dns.example:443/dns-query", "dns.example", 443, DnsProtocol.DnsOverHttps)]
    [InlineData("https://dns.example:8443/q", "https://dns.example:8443/q", "dns.example", 8443, DnsProtocol.DnsOverHttps)]
    [InlineData("tls://dns.example", "tls://dns.example:853", "dns.example", 853, DnsProtocol.DnsOverTls)]
    [InlineData("dot://dns.example:8853", "tls://dns.example:8853", "dns.example", 8853, DnsProtocol.DnsOverTls)]
    [InlineData("192.0.2.53", "192.0.2.53:53", "192.0.2.53", 53, DnsProtocol.PlainDns)]
    [InlineData("192.0.2.53:5353", "192.0.2.53:5353", "192.0.2.53", 5353, DnsProtocol.PlainDns)]
    [InlineData("192.0.2.53:853", "tls://192.0.2.53:853", "192.0.2.53", 853, DnsProtocol.DnsOverTls)]
    [InlineData("dns.example", "tls://dns.example:853", "dns.example", 853, DnsProtocol.DnsOverTls)]
    [InlineData("[2001:db8::53]:5353", "[2001:db8::53]:5353", "2001:db8::53", 5353, DnsProtocol.PlainDns)]
    public void Parse_normalizes_each_form(string input, string normalized, string host, int port, DnsProtocol protocol)
    {
        var parsed = UpstreamParser.Parse(input);

        // Original must keep the input exactly as given, while Normalized holds the canonical
        // form.
        Assert.Equal((input, normalized, host, port, protocol), (parsed.Original, parsed.Normalized, parsed.Host, parsed.Port, parsed.Protocol));
    }

    [Theory]
    [InlineData("  ", "Введите DNS-адрес")]
    [InlineData("http://dns.example", "Поддерживаются схемы https://, tls:// и dot://")]
    [InlineData("tls://dns.example/path", "DoT-адрес не должен содержать путь")]
    [InlineData("dns.example:0", "Порт DNS должен быть от 1 до 65535")]
    [InlineData("dns.example:abc", "Неверный порт DNS")]
    [InlineData("-bad-.example", "Неверный hostname DNS")]
    [InlineData("[2001:db8::53", "Неверный IPv6-адрес")]
    [InlineData("dns example", "Неверный формат DNS-адреса")]
    public void Parse_rejects_with_russian_message(string input, string message)
    {
        // Each malformed form has its own message, so the exact text is compared, not only the
        // exception type.
        Assert.Equal(message, Assert.Throws<FormatException>(() => UpstreamParser.Parse(input)).Message);
    }

    /// <summary>
    /// Only the first label is masked. Eight characters keep two at each end ("re****er"), twelve
    /// keep four, and three become all stars. IP literals pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData("resolver.example", "re****er.example")]
    [InlineData("abcdefghijkl.example", "abcd****ijkl.example")]
    [InlineData("dns.example", "***.example")]
    [InlineData("192.0.2.53", "192.0.2.53")]
    public void MaskHost_masks_the_first_label_only(string host, string masked)
    {
        Assert.Equal(masked, UpstreamParser.MaskHost(host));
        // Parse must expose the same masking through MaskedDisplay.
        Assert.Equal(UpstreamParser.MaskHost(host), UpstreamParser.Parse(host).MaskedDisplay);
    }
}

public class DnsStampBuilderTests
{
    static (byte Protocol, string Address, string Host, string? Path) Decode(string stamp)
    {
        // Stamps use URL-safe base64 without padding, so the alphabet is mapped back and '=' is
        // added; for example, a length of 10 gets two.
        var text = stamp["sdns://".Length..].Replace('-', '+').Replace('_', '/');
        var bytes = Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        // Byte 0 is the protocol and bytes 1 to 8 are skipped unchecked. Length-prefixed UTF-8
        // strings start at offset 9.
        var offset = 9;
        string Next() { var length = bytes[offset]; var value = Encoding.UTF8.GetString(bytes, offset + 1, length); offset += length + 1; return value; }
        var address = Next();
        // A single zero byte must separate the address from the host.
        Assert.Equal(0, bytes[offset++]);
        var host = Next();
        // The path is optional and is read only if bytes remain.
        return (bytes[0], address, host, offset < bytes.Length ? Next() : null);
    }

    [Fact]
    public void BuildPinned_carries_pinned_address_host_and_path()
    {
        var stamp = DnsStampBuilder.BuildPinned(UpstreamParser.Parse("https://dns.example/dns-query"), System.Net.IPAddress.Parse("192.0.2.1"));

        Assert.Equal(((byte)0x02, "192.0.2.1", "dns.example", (string?)"/dns-query"), Decode(stamp));
    }

    [Fact]
    public void BuildPinned_keeps_a_non_default_port_on_address_and_host()
    {
        var stamp = DnsStampBuilder.BuildPinned(UpstreamParser.Parse("tls://dns.example:8853"), System.Net.IPAddress.Parse("2001:db8::1"));

        // A non-default port is kept on both the bracketed IPv6 address and the host, and the TLS
        // stamp carries no path.
        Assert.Equal(((byte)0x03, "[2001:db8::1]:8853", "dns.example:8853", (string?)null), Decode(stamp));
    }

    [Fact]
    public void BuildPinned_refuses_plain_dns_and_returns_ip_upstreams_unchanged()
    {
        Assert.Throws<ArgumentException>(() => DnsStampBuilder.BuildPinned(UpstreamParser.Parse("192.0.2.53"), System.Net.IPAddress.Loopback));
        // An upstream already given as an IP yields its normalized address instead of a stamp,
        // whatever address is pinned.
        Assert.Equal("tls://192.0.2.53:853", DnsStampBuilder.BuildPinned(UpstreamParser.Parse("tls://192.0.2.53"), System.Net.IPAddress.Loopback));
    }
}

public class DnsProxyLogParserTests
{
    [Fact]
    public void TryParse_reads_a_successful_exchange_with_escaped_tabs_and_rounds_duration()
    {
        // The tab is escaped as backslash-t here, and 12.6 ms must round up to 13.
        var line = "2026/12/13 10:00:00.000 [debug] exchange successfully finished: upstream=x, question=\";www.example.com.\\tIN\\t A\", duration=12.6ms";

        Assert.True(DnsProxyLogParser.TryParse(line, 7, DnsProtocol.DnsOverHttps, out var entry));
        Assert.Equal((7L, "www.example.com", "A", true, DnsProtocol.DnsOverHttps, (long?)13, (string?)null),
            (entry!.Id, entry.Domain, entry.Type, entry.Success, entry.Protocol, entry.DurationMs, entry.Error));
    }

    [Fact]
    public void TryParse_reads_a_failed_exchange_with_real_tabs_and_no_duration()
    {
        // Literal tabs are accepted too. The type is upper-cased, and a failure gets a fixed error
        // text and no duration.
        Assert.True(DnsProxyLogParser.TryParse("exchange failed: question=\";mail.example.org.\tIN\taaaa\"", 1, DnsProtocol.PlainDns, out var entry));
        Assert.Equal(("AAAA", false, (long?)null, (string?)"Ошибка upstream"), (entry!.Type, entry.Success, entry.DurationMs, entry.Error));
    }

    [Theory]
    [InlineData("exchange successfully finished: question=\";localhost.\\tIN\\t A\"")]
    [InlineData("listening to udp://127.0.0.1:53")]
    public void TryParse_rejects_single_labels_and_other_lines(string line)
    {
        Assert.False(DnsProxyLogParser.TryParse(line, 1, DnsProtocol.PlainDns, out var entry));
        Assert.Null(entry);
    }
}

public class BrowserDohParserTests
{
    [Theory]
    [InlineData("{\"dns_over_https\":{\"mode\":\" Secure \"}}", "secure", true)]
    [InlineData("{\"dns_over_https\":{\"mode\":\"automatic\"}}", "automatic", true)]
    [InlineData("{\"dns_over_https\":{\"mode\":\"off\"}}", "off", false)]
    [InlineData("{\"other\":1}", null, false)]
    [InlineData("not json", null, false)]
    public void ExtractDohMode_and_IsDohActive(string json, string? mode, bool active)
    {
        Assert.Equal(mode, BrowserDohParser.ExtractDohMode(json));
        Assert.Equal(active, BrowserDohParser.IsDohActive(BrowserDohParser.ExtractDohMode(json)));
    }

    [Fact]
    public void UpdateDohMode_sets_an_existing_object_and_creates_a_missing_one()
    {
        // Other keys of an existing object are kept. A missing object is appended with an empty
        // templates value, and a non-object root comes back unchanged.
        Assert.Equal("{\"dns_over_https\":{\"mode\":\"off\",\"templates\":\"t\"}}",
            BrowserDohParser.UpdateDohMode("{\"dns_over_https\":{\"mode\":\"secure\",\"templates\":\"t\"}}"));
        Assert.Equal("{\"a\":1,\"dns_over_https\":{\"mode\":\"off\",\"templates\":\"\"}}", BrowserDohParser.UpdateDohMode("{\"a\":1}"));
        Assert.Equal("[1]", BrowserDohParser.UpdateDohMode("[1]"));
    }
}

public class DiagnosticPrivacyTests
{
    [Fact]
    public void Clean_replaces_secrets_longest_first()
    {
        DiagnosticPrivacy.RegisterSecret("k7q");
        DiagnosticPrivacy.RegisterSecret("k7qZZ");

        // Longest first matters: replacing "k7q" before "k7qZZ" would leave "[secret]ZZ".
        Assert.Equal("token [secret] and [secret]", DiagnosticPrivacy.Clean("token k7qZZ and k7q"));
    }

    [Fact]
    public void Clean_hides_endpoints_credentials_and_domains()
    {
        Assert.Equal("upstream [endpoint] failed", DiagnosticPrivacy.Clean("upstream https://dns.example/dns-query failed"));
        // A key=value credential is hidden up to the comma, and a Bearer value is hidden including
        // its dots.
        Assert.Equal("[credential], next", DiagnosticPrivacy.Clean("refresh_token=abc, next"));
        Assert.Equal("header [credential]", DiagnosticPrivacy.Clean("header Bearer abc.def"));
        Assert.Equal("lookup [domain]", DiagnosticPrivacy.Clean("lookup mail.example.org"));
    }

    [Fact]
    public void ForExport_aliases_ip_addresses_consistently()
    {
        var exported = DiagnosticPrivacy.ForExport("from 192.0.2.7 to 192.0.2.7 via 2001:db8::5");

        // Aliases are "[p-" plus ten upper-case hex characters. The same address must get the same
        // alias, and a different address another one.
        var aliases = System.Text.RegularExpressions.Regex.Matches(exported, @"\[p-[0-9A-F]{10}\]").Select(m => m.Value).ToArray();
        Assert.Equal(3, aliases.Length);
        Assert.Equal(aliases[0], aliases[1]);
        Assert.NotEqual(aliases[0], aliases[2]);
        Assert.DoesNotContain("192.0.2.7", exported);
        // The alias is keyed: hashing a guessed address does not give it.
        var guess = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("192.0.2.7")))[..10];
        Assert.NotEqual("[p-" + guess + "]", aliases[0]);
    }
}
