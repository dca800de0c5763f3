/*
 * Immutable records describe an account, its devices, its available services, one device's
 * configuration and a policy token response, and an exception carries an error code and a numeric
 * status.
 */
using System;

namespace ZentaFen.Core;

public sealed record AccountInfo(
    string Name,
    AccountSubscription Subscription,
    int? DeviceId,
    bool CanConnect,
    string BotUrl);

public sealed record AccountDevice(
    int Id,
    string Name,
    string Platform,
    bool IsCurrent,
    bool IsActive,
    bool IsBlocked,
    bool Revoked)
{
    /// <summary>
    /// Blocked takes precedence over every other flag, and a device must be both active and not
    /// revoked to be shown as allowed; for example, active but revoked falls to the disabled text.
    /// </summary>
    public string AccessText =>
        IsBlocked ? "Заблокирован" :
        IsActive && !Revoked ? "Разрешён" :
        "Отключён";

    /// <summary>
    /// Unrecognised platform values pass through unchanged, so "linux" displays as "linux".
    /// </summary>
    public string PlatformText =>
        Platform switch
        {
            "windows" => "Windows",
            "android" => "Android",
            "ios" => "iPhone / iPad",
            "macos" => "macOS",
            _ => Platform
        };
}

public sealed record AccountService(int Id, string Name, string Slug);

public sealed record ServiceCatalog(AccountService[] AvailableServices);

public sealed record DeviceConfiguration(
    int DeviceId,
    string DohUrl,
    string DotHostname,
    DateTimeOffset SubscriptionExpiresAt);

public sealed record ProtectionPolicyResponse(string PolicyToken);

public sealed class AccountApiException : Exception
{
    /// <summary>
    /// The code string also becomes the exception message.
    /// </summary>
    public AccountApiException(string code, int status) : base(code)
    {
        Code = code;
        Status = status;
    }

    public string Code { get; }
    public int Status { get; }
}
