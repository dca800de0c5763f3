using System.Security.Cryptography;
using System.Text.Json;

namespace ZentaFen.Core;

public sealed record SessionTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset RefreshExpiresAt)
{
    /// <summary>
    /// Set these with an initializer or "with"; Deconstruct leaves them out, but record equality
    /// still compares them.
    /// </summary>
    public DeviceConfiguration? Configuration { get; init; }
    public string? PendingRefreshRequestId { get; init; }
}

public sealed record LoginRequest(
    string RequestId,
    string Secret,
    string VerificationCode,
    DateTimeOffset ExpiresAt,
    string TelegramUrl);

public sealed record OAuthStartResult(string AuthorizationUrl, string PollId, string PollSecret);
/// <summary>
/// ExchangeCode and ExpiresAt are nullable, so callers must handle polls that return neither.
/// </summary>
public sealed record OAuthPollResult(string Status, string? ExchangeCode, DateTimeOffset? ExpiresAt);
public sealed record EmailRequestResult(string Message);
public sealed record EmailVerifyResult(string ExchangeCode, int ExpiresIn);
public sealed record AccountSubscription(string Name, DateTimeOffset ExpiresAt, int DeviceLimit);

/// <summary>
/// Keeps the session in one file under the caller's folder, encrypted with AES-GCM under a random
/// key kept in a file beside it and made on the first save. A missing, damaged or undecryptable
/// file loads as no session.
/// </summary>
public sealed class SecureSessionStore(string directory) : ISessionStore
{
    private const int NonceSize = 12, TagSize = 16;
    private readonly string _path = Path.Combine(directory, "session.dat");
    private readonly string _keyPath = Path.Combine(directory, "session.key");

    public async Task<SessionTokens?> LoadAsync()
    {
        try
        {
            if (!File.Exists(_path) || !File.Exists(_keyPath)) return null;
            var key = await File.ReadAllBytesAsync(_keyPath);
            var data = await File.ReadAllBytesAsync(_path);
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return JsonSerializer.Deserialize<SessionTokens>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    public async Task SaveAsync(SessionTokens tokens)
    {
        Directory.CreateDirectory(directory);
        if (!File.Exists(_keyPath)) await File.WriteAllBytesAsync(_keyPath, RandomNumberGenerator.GetBytes(32));
        var key = await File.ReadAllBytesAsync(_keyPath);
        var plain = JsonSerializer.SerializeToUtf8Bytes(tokens);
        // Stored as nonce, tag, then ciphertext.
        var data = new byte[NonceSize + TagSize + plain.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
        // Written aside and then moved, so a crash leaves the old session or the new one whole.
        await File.WriteAllBytesAsync(_path + ".tmp", data);
        File.Move(_path + ".tmp", _path, true);
    }

    public Task ClearAsync()
    {
        File.Delete(_path);
        return Task.CompletedTask;
    }
}
