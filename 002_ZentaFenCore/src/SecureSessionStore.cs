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
