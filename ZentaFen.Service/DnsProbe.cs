using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Real DNS probes on the wire: one A query, answered with RCODE 0 within the timeout, gives the
/// elapsed milliseconds. Another RCODE throws DnsResponseException, silence TimeoutException, and a
/// reply with another id is not taken as the answer.
/// </summary>
public sealed class DnsProbe : IDnsProbe
{
    /// <summary>
    /// A name that exists, so a working path answers NOERROR.
    /// </summary>
    const string HealthDomain = "example.com";
    static readonly HttpClient Http = new();

    public Task<long> TestLocalAsync(string host, CancellationToken ct, TimeSpan? timeoutDuration = null, string domain = HealthDomain) =>
        MeasureAsync(timeoutDuration, ct, token => QueryUdpAsync(new IPEndPoint(IPAddress.Parse(host), 53), domain, token));

    public Task<long> TestHealthAsync(string host, CancellationToken ct, TimeSpan? timeoutDuration = null) =>
        TestLocalAsync(host, ct, timeoutDuration, HealthDomain);

    /// <summary>
    /// Asks the operating system's resolver, the path applications take once their adapters point
    /// at the proxy.
    /// </summary>
    public Task<long> TestSystemResolverAsync(CancellationToken ct, TimeSpan? timeoutDuration = null) =>
        MeasureAsync(timeoutDuration, ct, token => Dns.GetHostAddressesAsync(HealthDomain, AddressFamily.InterNetwork, token));

    /// <summary>
    /// Sends the query to the upstream itself, by its own protocol.
    /// </summary>
    public Task<long> ValidateUpstreamAsync(ParsedUpstream upstream, CancellationToken ct) =>
        MeasureAsync(null, ct, async token =>
        {
            switch (upstream.Protocol)
            {
                case DnsProtocol.PlainDns:
                    var address = IPAddress.TryParse(upstream.Host, out var ip) ? ip : (await Dns.GetHostAddressesAsync(upstream.Host, token))[0];
                    await QueryUdpAsync(new IPEndPoint(address, upstream.Port), HealthDomain, token);
                    break;
                case DnsProtocol.DnsOverTls:
                    await QueryTlsAsync(upstream, token);
                    break;
                default:
                    await QueryHttpsAsync(upstream, token);
                    break;
            }
        });

    static async Task<long> MeasureAsync(TimeSpan? timeoutDuration, CancellationToken ct, Func<CancellationToken, Task> query)
    {
        var timeout = timeoutDuration ?? NetworkResilience.ProbeTimeout;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var watch = Stopwatch.StartNew();
        try { await query(limit.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"DNS-сервер не ответил за {timeout.TotalSeconds:0.#} с");
        }
        return watch.ElapsedMilliseconds;
    }

    static async Task QueryUdpAsync(IPEndPoint server, string domain, CancellationToken ct)
    {
        var (query, id) = BuildQuery(domain);
        using var udp = new UdpClient(server.AddressFamily);
        udp.Connect(server);
        await udp.SendAsync(query, ct);
        // Replies to other queries are skipped until the matching one arrives or time runs out.
        while (!IsAnswer((await udp.ReceiveAsync(ct)).Buffer, id)) { }
    }

    static async Task QueryTlsAsync(ParsedUpstream upstream, CancellationToken ct)
    {
        var (query, id) = BuildQuery(HealthDomain);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(upstream.Host, upstream.Port, ct);
        await using var tls = new SslStream(tcp.GetStream());
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = upstream.Host }, ct);
        var framed = new byte[query.Length + 2];
        BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)query.Length);
        query.CopyTo(framed, 2);
        await tls.WriteAsync(framed, ct);
        var length = new byte[2];
        do
        {
            await tls.ReadExactlyAsync(length, ct);
            var response = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
            await tls.ReadExactlyAsync(response, ct);
            if (IsAnswer(response, id)) return;
        } while (true);
    }

    static async Task QueryHttpsAsync(ParsedUpstream upstream, CancellationToken ct)
    {
        var (query, id) = BuildQuery(HealthDomain);
        using var request = new HttpRequestMessage(HttpMethod.Post, upstream.Normalized) { Content = new ByteArrayContent(query) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        if (!IsAnswer(await response.Content.ReadAsByteArrayAsync(ct), id))
            throw new IOException("DNS-сервер вернул ответ не на этот запрос");
    }

    /// <summary>
    /// A recursive A query for domain with a random id.
    /// </summary>
    static (byte[] Query, ushort Id) BuildQuery(string domain)
    {
        var id = (ushort)Random.Shared.Next(ushort.MaxValue + 1);
        var message = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in domain.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            message.Add((byte)bytes.Length);
            message.AddRange(bytes);
        }
        message.AddRange([0, 0, 1, 0, 1]);
        return ([.. message], id);
    }

    /// <summary>
    /// True for a response to the query with this id and RCODE 0; another RCODE throws.
    /// </summary>
    static bool IsAnswer(byte[] response, ushort id)
    {
        if (response.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(response) != id || (response[2] & 0x80) == 0) return false;
        var rcode = response[3] & 0x0F;
        if (rcode != 0)
            throw new DnsResponseException(rcode, rcode switch
            {
                2 => "DNS-сервер не смог обработать запрос (SERVFAIL)",
                3 => "DNS-сервер не нашёл имя (NXDOMAIN)",
                5 => "DNS-сервер отклонил запрос (REFUSED)",
                _ => $"DNS-сервер вернул ошибку (RCODE {rcode})"
            });
        return true;
    }
}
