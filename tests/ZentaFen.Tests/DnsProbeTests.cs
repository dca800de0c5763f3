using System.Net;
using System.Net.Sockets;
using ZentaFen.Core;
using ZentaFen.Service;

namespace ZentaFen.Tests;

/// <summary>
/// A DNS responder on a free loopback address, port 53: each query gets the packets Answer makes.
/// </summary>
public sealed class UdpResponder : IDisposable
{
    readonly UdpClient _udp;
    public IPAddress Address { get; }
    public int Queries { get; private set; }

    public UdpResponder(Func<byte[], IEnumerable<byte[]>> answer)
    {
        while (true)
        {
            // Picks random 127.77.x.y addresses until one can bind port 53, so parallel tests or a
            // local resolver already on 53 never collide; a SocketException means the address is
            // taken.
            Address = new IPAddress([127, 77, (byte)Random.Shared.Next(1, 255), (byte)Random.Shared.Next(1, 255)]);
            try { _udp = new UdpClient(new IPEndPoint(Address, 53)); break; }
            catch (SocketException) { }
        }
        // The receive loop has no exit of its own; disposing the client makes ReceiveAsync throw,
        // which ends this discarded task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var request = await _udp.ReceiveAsync();
                // Counted before answering, so queries that get no packets back are still counted.
                Queries++;
                foreach (var packet in answer(request.Buffer)) await _udp.SendAsync(packet, request.RemoteEndPoint);
            }
        });
    }

    /// <summary>
    /// The query turned into a response with the given RCODE, and another id when one is given.
    /// </summary>
    public static byte[] Reply(byte[] query, int rcode, int? id = null)
    {
        var reply = (byte[])query.Clone();
        // Sets the QR bit (high bit of byte 2) and keeps the opcode and RD bits from the query.
        reply[2] |= 0x80;
        // RA bit plus RCODE in the low four bits; only 0–15 fit without spilling into the bits
        // above.
        reply[3] = (byte)(0x80 | rcode);
        // The id is big-endian in bytes 0–1, e.g. 0x1234 becomes 0x12, 0x34.
        if (id is { } other) (reply[0], reply[1]) = ((byte)(other >> 8), (byte)other);
        return reply;
    }

    public void Dispose() => _udp.Dispose();
}

public class DnsProbeTests
{
    static readonly TimeSpan Short = TimeSpan.FromMilliseconds(500);

    [Fact]
    public async Task A_noerror_answer_returns_the_latency()
    {
        using var responder = new UdpResponder(query => [UdpResponder.Reply(query, 0)]);

        var latency = await new DnsProbe().TestLocalAsync(responder.Address.ToString(), default, TimeSpan.FromSeconds(5));

        Assert.InRange(latency, 0, 5000);
        // Exactly one query shows a NOERROR answer is not retried.
        Assert.Equal(1, responder.Queries);
    }

    [Fact]
    public async Task A_refused_answer_throws_with_response_code_5()
    {
        using var responder = new UdpResponder(query => [UdpResponder.Reply(query, 5)]);

        var error = await Assert.ThrowsAsync<DnsResponseException>(() => new DnsProbe().TestHealthAsync(responder.Address.ToString(), default, TimeSpan.FromSeconds(5)));

        Assert.Equal(5, error.ResponseCode);
        // REFUSED must count as a permanent failure, not a temporary one.
        Assert.False(NetworkResilience.IsTemporary(error));
    }

    [Fact]
    public async Task Silence_times_out_within_the_timeout_and_cancellation_stays_cancellation()
    {
        using var responder = new UdpResponder(_ => []);
        var watch = System.Diagnostics.Stopwatch.StartNew();

        await Assert.ThrowsAsync<TimeoutException>(() => new DnsProbe().TestHealthAsync(responder.Address.ToString(), default, Short));
        // With a 500 ms timeout, 400 allows timer slack and 3000 rules out retries stretching the
        // wait.
        Assert.InRange(watch.ElapsedMilliseconds, 400, 3000);
        // The token fires long before the 30 s timeout, so the error must stay a cancellation and
        // not turn into a TimeoutException.
        using var cancel = new CancellationTokenSource(Short);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new DnsProbe().TestHealthAsync(responder.Address.ToString(), cancel.Token, TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task A_reply_with_another_id_is_not_the_answer()
    {
        // XOR with 0xFFFF flips every bit of the query id, so it can never match, e.g. 0x1234
        // becomes 0xEDCB.
        using var foreignOnly = new UdpResponder(query => [UdpResponder.Reply(query, 5, id: (query[0] << 8 | query[1]) ^ 0xFFFF)]);
        using var foreignFirst = new UdpResponder(query => [UdpResponder.Reply(query, 5, id: (query[0] << 8 | query[1]) ^ 0xFFFF), UdpResponder.Reply(query, 0)]);

        await Assert.ThrowsAsync<TimeoutException>(() => new DnsProbe().TestHealthAsync(foreignOnly.Address.ToString(), default, Short));
        // The mismatched reply arrives first; the probe must skip it and wait for the matching
        // NOERROR.
        Assert.InRange(await new DnsProbe().TestHealthAsync(foreignFirst.Address.ToString(), default, TimeSpan.FromSeconds(5)), 0, 5000);
    }

    [Fact]
    public async Task ValidateUpstream_queries_a_plain_dns_upstream_itself()
    {
        using var responder = new UdpResponder(query => [UdpResponder.Reply(query, 0)]);

        await new DnsProbe().ValidateUpstreamAsync(UpstreamParser.Parse(responder.Address + ":53"), default);

        // One query at the responder proves the upstream was probed directly.
        Assert.Equal(1, responder.Queries);
    }
}
