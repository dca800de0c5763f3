using System.Text;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Appends timestamped lines ("yyyy-MM-dd HH:mm:ss.fff message", the watchdog's format) to
/// directory/name, where a name without an extension gets ".log". Past maxBytes the file becomes
/// name.1, older copies shift up and at most maxFiles copies are kept. Writers are serialized.
/// </summary>
public sealed class RotatingLog(string directory, string name, long maxBytes = 1_000_000, int maxFiles = 3, bool persistentHandle = false)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private FileStream? _stream;

    public string Path { get; } = System.IO.Path.Combine(directory, System.IO.Path.HasExtension(name) ? name : name + ".log");

    public Task WriteAsync(string message) => AppendAsync(message);

    /// <summary>
    /// The error's type and message are cleaned of secrets, endpoints and identifiers first.
    /// </summary>
    public Task WriteAsync(string message, Exception error) =>
        AppendAsync($"{message}: {error.GetType().Name}: {DiagnosticPrivacy.Clean(error.Message)}");

    private async Task AppendAsync(string message)
    {
        var bytes = Encoding.UTF8.GetBytes($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(directory);
            if (File.Exists(Path) && new FileInfo(Path).Length >= maxBytes) Rotate();
            // Others may read, empty or move the file meanwhile, so every write goes to its
            // current end.
            var stream = _stream ?? new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            try
            {
                stream.Seek(0, SeekOrigin.End);
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
            }
            finally
            {
                if (persistentHandle) _stream = stream;
                else await stream.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // A log that cannot be written must never fail the operation it describes.
            DiagnosticWriter.Current?.Record("log", "write_failed", $"log={name}; {ex.GetType().Name}", "warning");
        }
        finally { _gate.Release(); }
    }

    private void Rotate()
    {
        _stream?.Dispose();
        _stream = null;
        // Shifting from the oldest copy down means no copy is overwritten before it has moved.
        for (var i = maxFiles - 1; i >= 1; i--)
            if (File.Exists($"{Path}.{i}")) File.Move($"{Path}.{i}", $"{Path}.{i + 1}", true);
        File.Move(Path, Path + ".1", true);
    }
}
