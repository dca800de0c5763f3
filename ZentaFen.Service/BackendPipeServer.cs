using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Serves BackendPipe: one request per connection, handed to the coordinator. Connections are
/// served side by side, so status polls go on while a connect takes its time.
/// </summary>
public sealed class BackendPipeServer(ConnectionCoordinator coordinator)
{
    public async Task RunAsync(CancellationToken ct)
    {
        var pipe = Listen();
        while (true)
        {
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }
            // The next instance is made before this connection is served, so the pipe never goes
            // away between two requests: where the last instance closes, the name goes with it and
            // a client connecting just then is reset.
            var connected = pipe;
            pipe = Listen();
            _ = ServeAsync(connected, ct);
        }
    }

    static NamedPipeServerStream Listen() =>
        new(BackendPipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                var line = await reader.ReadLineAsync(ct);
                if (line is null) return;
                var request = JsonSerializer.Deserialize<BackendRequest>(line, ClientJson.Options) ?? new BackendRequest();
                var response = await coordinator.HandleAsync(request, ct);
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, ClientJson.Options) + "\n"), ct);
                await pipe.FlushAsync(ct);
            }
            catch (Exception ex) when (ex is IOException or JsonException or OperationCanceledException)
            {
                DiagnosticWriter.Current?.Record("ipc", "request_failed", ex.GetType().Name + ": " + ex.Message, "warning");
            }
        }
    }
}
