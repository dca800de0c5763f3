/*
 * Downloads an update installer to a uniquely named file and checks it against the artifact's
 * expected size and SHA-256 hash; it can also re-verify a file already on disk. DownloadAsync
 * streams the response in 64 KB chunks, hashing and writing each chunk and reporting whole-percent
 * progress. It deletes the partial file on any failure. VerifyAsync hashes a saved file again, so
 * an installer can be re-checked after it was written.
 */
using System.Security.Cryptography;
using System.IO;
using System.Net.Http;

namespace ZentaFen.Core;

public static class UpdateDownloader
{
    public static async Task<string> DownloadAsync(UpdateArtifact artifact, string directory, IProgress<int>? progress = null, HttpClient? httpClient = null, CancellationToken ct = default)
    {
        UpdateChecker.ValidateArtifact(artifact);
        Directory.CreateDirectory(directory);
        // A fresh GUID name together with FileMode.CreateNew means an existing file is never
        // overwritten.
        var path = Path.Combine(directory, $"ZentaFen-Setup-{Guid.NewGuid():N}.exe");
        // A client is created and disposed here only when the caller passes none; a caller's
        // client is left open.
        HttpClient? owned = httpClient is null ? ResilientHttp.CreateClient(TimeSpan.FromMinutes(15)) : null;
        try
        {
            var client = httpClient ?? owned!;
            try
            {
                using var response = await client.GetAsync(artifact.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                // A declared Content-Length mismatch fails before any bytes are written; when the
                // header is absent, the size is enforced in the read loop instead.
                if (response.Content.Headers.ContentLength is { } contentLength && contentLength != artifact.Size)
                    throw new InvalidDataException("Размер установщика не совпадает. Повторите проверку обновлений.");

                using var transferTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 15-minute cap covers reading the body, on top of the caller's token.
                transferTimeout.CancelAfter(TimeSpan.FromMinutes(15));
                var token = transferTimeout.Token;
                await using var input = await response.Content.ReadAsStreamAsync(token);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, true);
                var buffer = new byte[65_536];
                long received = 0;
                int lastPercent = -1;
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    received += read;
                    // Stops as soon as the stream overruns the expected size, so an oversized file
                    // is never completed.
                    if (received > artifact.Size)
                        throw new InvalidDataException("Установщик больше ожидаемого размера.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // Example: 512 of 2048 bytes gives 25, and a report is sent only when that
                    // integer changes; the zero check avoids dividing by zero.
                    var percent = artifact.Size == 0 ? 0 : (int)(received * 100 / artifact.Size);
                    if (percent != lastPercent) {
                        progress?.Report(percent);
                        lastPercent = percent;
                    }
                }
                // A short stream ends the loop cleanly, so the byte count is checked as well as
                // the hash; the hex comparison ignores case.
                if (received != artifact.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Проверка установщика не пройдена. Скачайте обновление повторно.");

                // A cancellation that arrives after the last chunk still fails here, and the catch
                // removes the file.
                ct.ThrowIfCancellationRequested();
                return path;
            } catch {
                // Every failure, including cancellation and the checks above, deletes the partial
                // file; an IOException from the delete is swallowed so the original exception is
                // rethrown.
                try { File.Delete(path); } catch (IOException) { }
                throw;
            }
        }
        finally { owned?.Dispose(); }
    }

    /// <summary>
    /// Length is compared first, so a wrong-size file is rejected without being hashed.
    /// </summary>
    public static async Task VerifyAsync(string path, UpdateArtifact artifact, CancellationToken ct = default)
    {
        UpdateChecker.ValidateArtifact(artifact);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length != artifact.Size ||
            !Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Установщик повреждён. Скачайте обновление повторно.");
    }
}
