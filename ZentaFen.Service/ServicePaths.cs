/*
 * Computes file locations under a root folder, which defaults to a "ZentaFen DNS" folder under the
 * common application data directory. It creates two files on demand: a fixed hosts file and a DNS
 * proxy executable extracted from an embedded resource. The executable is used only when its
 * SHA-256 matches a constant. A static cache keyed by path, length and last-write time avoids
 * rehashing while the file looks unchanged.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZentaFen.Service;

public sealed class ServicePaths
{
    public ServicePaths(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZentaFen DNS");
    }
    public string Root { get; }
    public string StateFile => Path.Combine(Root, "state", "service-state.json");
    public string Logs => Path.Combine(Root, "logs");
    public string QueryLog => Path.Combine(Root, "logs", "queries.jsonl");
    /// <summary>
    /// Each read creates the bin folder and rewrites the file whenever it is missing or its text
    /// differs by even a line ending.
    /// </summary>
    public string DnsProxyHostsFile
    {
        get
        {
            var binDir = Path.Combine(Root, "bin");
            var hostsPath = Path.Combine(binDir, "zentafen.hosts");
            Directory.CreateDirectory(binDir);
            if (!File.Exists(hostsPath) || !File.ReadAllText(hostsPath).Equals(
                "127.0.0.1 localhost\r\n::1 localhost\r\n", StringComparison.Ordinal))
                File.WriteAllText(hostsPath, "127.0.0.1 localhost\r\n::1 localhost\r\n",
                    new UTF8Encoding(false));
            return hostsPath;
        }
    }
    public string DnsProxyExecutable
    {
        get
        {
            var binDir = Path.Combine(Root, "bin");
            var path = Path.Combine(binDir, "dnsproxy-v0.86.0-zentafen.1.exe");
            if (File.Exists(path))
            {
                var cached = new FileInfo(path);
                lock (DnsProxyCacheLock)
                {
                    // The cache counts as a hit only when path, size and last-write time all match
                    // what was last verified.
                    if (string.Equals(_verifiedDnsProxyPath, path, StringComparison.OrdinalIgnoreCase) &&
                        _verifiedDnsProxyLength == cached.Length &&
                        _verifiedDnsProxyWriteUtc == cached.LastWriteTimeUtc)
                        return path;
                }
                // On a cache miss the whole file is hashed. A mismatch falls through to
                // extraction, which overwrites the file.
                if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Equals(
                    "86B7A8FD3A2A6E08D75E473779AAA03BFBE0CE25823AFC6DEBE431A3DCC2E066",
                    StringComparison.OrdinalIgnoreCase))
                {
                    lock (DnsProxyCacheLock)
                    {
                        _verifiedDnsProxyPath = path;
                        _verifiedDnsProxyLength = cached.Length;
                        _verifiedDnsProxyWriteUtc = cached.LastWriteTimeUtc;
                    }
                    return path;
                }
            }
            using var resource = (System.Reflection.Assembly.GetEntryAssembly()
                    ?? throw new InvalidOperationException("Не найдена сборка ZentaFen"))
                    .GetManifestResourceStream("ZentaFen.DnsProxy.exe")
                ?? throw new FileNotFoundException("Встроенный DNS-движок не найден");
            Directory.CreateDirectory(binDir);
            // The process ID and a random part in the temp name keep two processes, or two threads
            // of one, from writing the same temp file.
            var temp = path + ".tmp-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    resource.CopyTo(output);
                // The temporary copy is hashed before it is moved, so the final path never
                // receives unverified content.
                if (!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(temp))).Equals(
                    "86B7A8FD3A2A6E08D75E473779AAA03BFBE0CE25823AFC6DEBE431A3DCC2E066",
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма встроенного DNS-движка не совпадает");
                // Overwriting replaces any stale or altered file at the final path.
                File.Move(temp, path, true);
                var verified = new FileInfo(path);
                lock (DnsProxyCacheLock)
                {
                    _verifiedDnsProxyPath = path;
                    _verifiedDnsProxyLength = verified.Length;
                    _verifiedDnsProxyWriteUtc = verified.LastWriteTimeUtc;
                }
            }
            finally
            {
                // The temporary file remains only when the move did not happen, such as after a
                // copy failure or a hash mismatch.
                if (File.Exists(temp)) File.Delete(temp);
            }
            return path;
        }
    }

    /// <summary>
    /// These fields are static, so all instances share one cache. The lock keeps the three values
    /// read and written together.
    /// </summary>
    private static readonly object DnsProxyCacheLock = new();
    private static string? _verifiedDnsProxyPath;
    private static long _verifiedDnsProxyLength;
    private static DateTime _verifiedDnsProxyWriteUtc;
}
