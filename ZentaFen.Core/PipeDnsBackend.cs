using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ZentaFen.Core;

/// <summary>
/// The service over its named pipe. A request that gets no answer within timeoutMs throws
/// TimeoutException; cancellation through ct stays an OperationCanceledException.
/// </summary>
public sealed class PipeDnsBackend : IDnsBackend
{
    public async Task<BackendResponse> SendAsync(BackendRequest request, int timeoutMs = 5000, CancellationToken ct = default)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers connect, write and read together. With the default 5000, a slow
        // connect leaves less time for the answer.
        limit.CancelAfter(timeoutMs);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", BackendPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(limit.Token);
            // The trailing newline ends the single request line the service reads.
            var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, ClientJson.Options) + "\n");
            await pipe.WriteAsync(line, limit.Token);
            await pipe.FlushAsync(limit.Token);
            // leaveOpen stops the reader from closing the pipe, which the await using above
            // disposes.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            // A null line means the service closed the pipe before sending a full line.
            var answer = await reader.ReadLineAsync(limit.Token) ?? throw new IOException("Служба DNS закрыла соединение без ответа");
            return JsonSerializer.Deserialize<BackendResponse>(answer, ClientJson.Options) ?? throw new IOException("Служба DNS вернула пустой ответ");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Служба DNS не ответила вовремя");
        }
    }
}
