/*
 * Signs one installation in to an account HTTP API and manages that account's devices. It supports
 * four sign-in routes: device-code polling, a browser exchange code, Google OAuth and an emailed
 * code. Session tokens, the cached device configuration and a pending refresh key are held in
 * memory and saved to the session store after each change, so InitializeAsync must run first to
 * load them. Authorized calls go through SendAsync, which refreshes tokens under a one-entry lock
 * and retries once after a 401. Account-site calls use two simpler senders that neither refresh
 * nor retry. Secrets are masked through DiagnosticPrivacy as they arrive.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZentaFen.Core;

public sealed class AccountApi
{
    /// <summary>
    /// The snake-case policy maps a property such as AccessToken to access_token in request bodies
    /// and responses. Case-insensitive matching tolerates any casing in response names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };
    private readonly HttpClient _http;
    private readonly ISessionStore _store;
    /// <summary>
    /// The single permit serializes refreshes so that concurrent callers do not each spend the same
    /// refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Null means signed out. The session is replaced as a whole through with-expressions and never
    /// mutated in place.
    /// </summary>
    private SessionTokens? _tokens;
    /// <summary>
    /// This is the idempotency key of a refresh in flight. It is also copied into _tokens so it
    /// survives a restart until the refreshed tokens are saved.
    /// </summary>
    private string? _refreshRequestId;
    /// <summary>
    /// This stays null when the store has no id, and then requests leave out both the client id
    /// header and the payload field.
    /// </summary>
    private string? _clientInstanceId;
    public string? DiagnosticAccessToken => _tokens?.AccessToken;
    public bool HasSession => _tokens is not null;
    public DateTimeOffset? ConfigurationExpiresAt
        => _tokens?.Configuration?.SubscriptionExpiresAt;

    /// <summary>
    /// The stored configuration is returned only while its subscription expiry is in the future. An
    /// expiry one second ago yields null here, while ConfigurationExpiresAt still reports that
    /// time.
    /// </summary>
    public DeviceConfiguration? CachedConfiguration
        => _tokens?.Configuration is { SubscriptionExpiresAt: var expires } config
           && expires > DateTimeOffset.UtcNow
            ? config
            : null;

    /// <summary>
    /// Only the configuration is dropped; the tokens are kept and saved again. Nothing happens when
    /// signed out.
    /// </summary>
    public async Task ClearConfigurationAsync()
    {
        if (_tokens is null)
            return;

        _tokens = _tokens with { Configuration = null };
        await _store.SaveAsync(_tokens);
    }

    public AccountApi(HttpClient http, ISessionStore store)
    {
        _http = http;
        _store = store;
    }

    public async Task InitializeAsync()
    {
        _tokens = await _store.LoadAsync();
        // Restoring the pending key lets a refresh that was interrupted before its result was
        // saved reuse the same idempotency key.
        _refreshRequestId = _tokens?.PendingRefreshRequestId;
        await EnsureClientInstanceIdAsync();
        RegisterSecrets();
    }

    private async Task<string?> EnsureClientInstanceIdAsync()
    {
        // A cached id is returned at once. Otherwise the store is asked on every call, so a
        // missing id is looked up again on later requests. Whitespace-only values count as absent,
        // and loaded values are trimmed.
        if (!string.IsNullOrWhiteSpace(_clientInstanceId)) return _clientInstanceId;
        var loaded = await _store.GetClientInstanceIdAsync();
        if (!string.IsNullOrWhiteSpace(loaded)) _clientInstanceId = loaded.Trim();
        return _clientInstanceId;
    }

    private void RegisterSecrets()
    {
        // Missing parts pass null. This runs after every token change so that new access and
        // refresh tokens are masked in diagnostics.
        DiagnosticPrivacy.RegisterSecret(_tokens?.AccessToken);
        DiagnosticPrivacy.RegisterSecret(_tokens?.RefreshToken);
        DiagnosticPrivacy.RegisterSecret(_tokens?.Configuration?.DohUrl);
        DiagnosticPrivacy.RegisterSecret(_tokens?.Configuration?.DotHostname);
    }

    public async Task<LoginRequest> StartLoginAsync(string name, CancellationToken ct)
    {
        var clientId = await EnsureClientInstanceIdAsync();
        // The client instance id field is present only when an id is known, rather than being sent
        // as null.
        object payload = clientId is null
            ? new { device_name = name, device_platform = "windows" }
            : new { device_name = name, device_platform = "windows", client_instance_id = clientId };
        var response = await SendAsync<LoginRequest>(HttpMethod.Post, "login/start", payload, false, ct);
        // The returned secret authorizes the later poll, cancel and exchange calls, so both it and
        // the verification code are masked.
        DiagnosticPrivacy.RegisterSecret(response.Secret);
        DiagnosticPrivacy.RegisterSecret(response.VerificationCode);
        return response;
    }

    public async Task<bool> PollLoginAsync(LoginRequest login, CancellationToken ct)
    {
        var r = await SendAsync<JsonElement>(HttpMethod.Post, $"login/{login.RequestId}/poll", new { secret = login.Secret }, false, ct);
        // Returns true only for the status "confirmed"; any other status means the caller keeps
        // polling. A response with no status property makes GetProperty throw.
        return r.GetProperty("status").GetString() == "confirmed";
    }

    public Task CancelLoginAsync(LoginRequest login, CancellationToken ct)
        => SendAsync<JsonElement>(HttpMethod.Post, $"login/{login.RequestId}/cancel", new { secret = login.Secret }, false, ct);

    public async Task ExchangeAsync(LoginRequest login, CancellationToken ct)
    {
        // The new session replaces any previous one, including its cached configuration. The
        // pending refresh key is dropped because the new refresh token has not been used yet.
        _tokens = await SendAsync<SessionTokens>(HttpMethod.Post, $"login/{login.RequestId}/exchange", new { secret = login.Secret }, false, ct);
        _refreshRequestId = null;
        RegisterSecrets();
        await _store.SaveAsync(_tokens);
    }

    /// <summary>
    /// Bind the desktop app to the account from a site session.
    /// The one-time exchange code is first converted into an account
    /// access token through the site URL; that token is then
    /// used for the standard mobile-session registration.
    /// </summary>
    public async Task BrowserLoginAsync(string exchangeCode, string deviceName, CancellationToken ct)
    {
        var clientId = await EnsureClientInstanceIdAsync();
        // The grant's access token serves only as the bearer of the next call and is never stored.
        var browserSession = await SendAccountAsync<BrowserGrant>(
            AccountUrl("session/exchange"),
            new { code = exchangeCode, include_access_token = true },
            bearer: null, ct);

        object payload = clientId is null
            ? new { device_name = deviceName, device_platform = "windows" }
            : new { device_name = deviceName, device_platform = "windows", client_instance_id = clientId };

        var tokens = await SendAccountAsync<SessionTokens>(
            AccountUrl("mobile-session"),
            payload,
            browserSession.AccessToken, ct);
        // As in ExchangeAsync, the new tokens replace the session and clear any pending refresh
        // key before being saved.
        _tokens = tokens;
        _refreshRequestId = null;
        RegisterSecrets();
        await _store.SaveAsync(tokens);
    }

    private sealed record BrowserGrant(string AccessToken, DateTimeOffset ExpiresAt);

    /// <summary>Standard Google account startup on the site.</summary>
    public async Task<OAuthStartResult> StartGoogleLoginAsync(string returnUri, bool appPoll, CancellationToken ct)
    {
        // The return URI is escaped so its own query characters cannot split the outer query;
        // appPoll adds app_poll=1.
        var query = $"oauth/google/start?return_uri={Uri.EscapeDataString(returnUri)}&response=json" + (appPoll ? "&app_poll=1" : "");
        var result = await SendAccountGetAsync<OAuthStartResult>(AccountUrl(query), ct);
        // Any authorization URL that is not https on Google's OAuth v2 authorization path, with
        // the default port and no user info, is rejected as a 502 invalid_response. This way the
        // caller is never handed another destination to open.
        if (!Uri.TryCreate(result.AuthorizationUrl, UriKind.Absolute, out var authorizationUrl)
            || authorizationUrl.Scheme != Uri.UriSchemeHttps
            || authorizationUrl.Host != "accounts.google.com"
            || authorizationUrl.AbsolutePath != "/o/oauth2/v2/auth"
            || authorizationUrl.UserInfo.Length > 0
            || !authorizationUrl.IsDefaultPort)
            throw new AccountApiException("invalid_response", 502);
        return result;
    }

    /// <summary>
    /// This is an unauthenticated POST; the poll id and secret come from the OAuth start result.
    /// </summary>
    public Task<OAuthPollResult> PollOAuthAsync(string pollId, string pollSecret, CancellationToken ct)
        => SendAccountAsync<OAuthPollResult>(AccountUrl("oauth/poll"), new { poll_id = pollId, poll_secret = pollSecret }, null, ct);

    /// <summary>Step 1 — email sign-in: ask the server to mail a code.</summary>
    public Task<EmailRequestResult> RequestEmailCodeAsync(string email, CancellationToken ct)
        => SendAccountAsync<EmailRequestResult>(AccountUrl("email/request"), new { email = email.Trim() }, null, ct);

    /// <summary>
    /// Step 2 — verify the code and sign this install in. The verified mailbox
    /// yields a one-time exchange code, so the install then binds through the
    /// existing browser-bind step unchanged.
    /// </summary>
    public async Task VerifyEmailCodeAsync(string email, string code, string deviceName, CancellationToken ct)
    {
        // The email and code are trimmed before sending, and the exchange code that comes back is
        // passed to BrowserLoginAsync.
        var result = await SendAccountAsync<EmailVerifyResult>(
            AccountUrl("email/verify"), new { email = email.Trim(), code = code.Trim() }, null, ct);
        await BrowserLoginAsync(result.ExchangeCode, deviceName, ct);
    }

    /// <summary>
    /// Account endpoints live beside the mobile API: the mobile base is
    /// ".../api/v1/mobile/", and the relative "../account/" resolves to
    /// ".../api/v1/account/".
    /// </summary>
    private string AccountUrl(string relative)
    {
        var baseAddress = _http.BaseAddress;
        // The suffix check ignores case but needs the trailing slash. Without that slash, ".."
        // would resolve one level higher, to /api/account/. Any other base, or no base at all,
        // falls back to a fixed account address.
        if (baseAddress is not null
            && baseAddress.AbsolutePath.EndsWith("/api/v1/mobile/", StringComparison.OrdinalIgnoreCase))
            return new Uri(baseAddress, "../account/" + relative).AbsoluteUri;
        return "https://zentafen.ru/api/v1/account/" + relative;
    }

    /// <summary>
    /// Each of these calls is authorized, so SendAsync may refresh the token before sending.
    /// </summary>
    public Task<AccountInfo> AccountAsync(CancellationToken ct) => SendAsync<AccountInfo>(HttpMethod.Get, "me", null, true, ct);
    public Task<AccountDevice[]> DevicesAsync(CancellationToken ct) => SendAsync<AccountDevice[]>(HttpMethod.Get, "devices", null, true, ct);
    public Task<ServiceCatalog> ServicesAsync(CancellationToken ct) => SendAsync<ServiceCatalog>(HttpMethod.Get, "services", null, true, ct);
    public Task<ProtectionPolicyResponse> ProtectionPolicyAsync(CancellationToken ct) => SendAsync<ProtectionPolicyResponse>(HttpMethod.Get, "protection/policy", null, true, ct);

    public async Task<DeviceConfiguration> ConfigAsync(CancellationToken ct)
    {
        // The DoH and DoT values are masked before anything else. The configuration is then cached
        // in the session and saved; when signed out it is returned but not kept.
        var config = await SendAsync<DeviceConfiguration>(HttpMethod.Get, "device/config", null, true, ct);
        DiagnosticPrivacy.RegisterSecret(config.DohUrl);
        DiagnosticPrivacy.RegisterSecret(config.DotHostname);
        if (_tokens is not null)
        {
            _tokens = _tokens with { Configuration = config };
            await _store.SaveAsync(_tokens);
        }
        return config;
    }

    public async Task<AccountDevice> RegisterDeviceAsync(int? replacement, CancellationToken ct)
    {
        // The switch yields four payload shapes, one for each pairing of a replacement present or
        // not and a client id known or not, so absent values are left out.
        var clientId = await EnsureClientInstanceIdAsync();
        // The local installation identity travels alongside the optional device to replace.
        object payload = replacement switch
        {
            null when clientId is null => new { },
            null => new { client_installation_id = clientId },
            _ when clientId is null => new { replace_device_id = replacement.Value },
            _ => new { replace_device_id = replacement.Value, client_installation_id = clientId }
        };
        return await SendAsync<AccountDevice>(HttpMethod.Post, "device/register", payload, true, ct);
    }

    /// <summary>
    /// Rename and enable share one PATCH route, and each sends only its own field.
    /// </summary>
    public Task<AccountDevice> RenameAsync(int id, string name, CancellationToken ct)
        => SendAsync<AccountDevice>(HttpMethod.Patch, $"devices/{id}", new { name }, true, ct);

    public Task<AccountDevice> EnableAsync(int id, bool enabled, CancellationToken ct)
        => SendAsync<AccountDevice>(HttpMethod.Patch, $"devices/{id}", new { enabled }, true, ct);

    public Task<AccountDevice> DeleteAsync(int id, CancellationToken ct)
        => SendAsync<AccountDevice>(HttpMethod.Delete, $"devices/{id}", null, true, ct);

    public async Task LogoutAsync(CancellationToken ct)
    {
        // The server logout is attempted only with a session. ForgetAsync runs in finally whatever
        // the outcome.
        try { if (HasSession) await SendAsync<JsonElement>(HttpMethod.Post, "logout", new { }, true, ct); }
        catch { /* idempotent local signout: remove credentials even if offline */ }
        finally { await ForgetAsync(); }
    }

    public async Task ForgetAsync()
    {
        // Memory is cleared before the store, so this instance reads as signed out even if the
        // store call throws.
        _tokens = null;
        _refreshRequestId = null;
        await _store.ClearAsync();
    }

    /// <summary>A stable idempotency key across all refresh retries until the response is persisted.</summary>
    private async Task RefreshAsync(CancellationToken ct, string? failedAccess = null)
    {
        // The wait honors cancellation. All checks below run under the lock, so a caller that
        // waited may find the work already done.
        await _refreshLock.WaitAsync(ct);
        try
        {
            if (_tokens is null)
                throw new AccountApiException("session_required", 401);
            // If another request already refreshed, avoid a pointless second consumption.
            if (failedAccess is not null && _tokens.AccessToken != failedAccess)
                return;
            // This is the proactive path: it skips the refresh while more than 30 seconds of
            // access remain. A token expiring in 45s is kept; one expiring in 20s is refreshed.
            if (failedAccess is null && _tokens.AccessExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
                return;

            // A key from the saved tokens wins over the in-memory one. Only a new key is saved
            // before sending, so after a crash mid-request the retry reuses it.
            var requestId = _tokens.PendingRefreshRequestId ?? _refreshRequestId;
            if (string.IsNullOrWhiteSpace(requestId))
            {
                requestId = Guid.NewGuid().ToString();
                _refreshRequestId = requestId;
                _tokens = _tokens with { PendingRefreshRequestId = requestId };
                await _store.SaveAsync(_tokens);
            }
            else
            {
                _refreshRequestId = requestId;
            }

            // The call is sent unauthorized so that SendAsync does not re-enter RefreshAsync and
            // deadlock on the lock. The refresh token travels in the body.
            var fresh = await SendAsync<SessionTokens>(HttpMethod.Post, "refresh", new { token = _tokens.RefreshToken, request_id = requestId }, false, ct);

            // The old session's configuration is carried over and the pending key is cleared.
            // Saving afterwards marks the refresh as complete.
            _tokens = fresh with { Configuration = _tokens.Configuration, PendingRefreshRequestId = null };
            _refreshRequestId = null;
            RegisterSecrets();
            await _store.SaveAsync(_tokens);
        }
        finally { _refreshLock.Release(); }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, bool authorized, CancellationToken ct, bool retry = true)
    {
        // The access token is captured after any refresh. A later 401 passes it back to
        // RefreshAsync so that RefreshAsync can tell whether another request has already replaced
        // it.
        if (authorized) await RefreshAsync(ct);
        var clientId = await EnsureClientInstanceIdAsync();
        var capturedAccess = _tokens?.AccessToken;

        var requestId = Guid.NewGuid().ToString();
        var stopwatch = Stopwatch.StartNew();
        // Builds the diagnostic label: "login/abc/poll" becomes "login_poll", "devices/7" becomes
        // "device_detail", and "protection/policy" becomes "protection_policy". Request and device
        // ids stay out of the label.
        var operation = route.StartsWith("login/", StringComparison.Ordinal)
            ? "login_" + route.Split('/').Last()
            : route.StartsWith("devices/", StringComparison.Ordinal)
                ? "device_detail"
                : route.Replace('/', '_');
        // The route is relative and resolves against the HttpClient's BaseAddress.
        using var request = new HttpRequestMessage(method, route);
        request.Headers.Add("X-Request-ID", requestId);
        if (clientId is not null) request.Headers.Add("X-ZentaFen-Client-ID", clientId);
        if (authorized) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", capturedAccess);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        try
        {
            using var response = await _http.SendAsync(request, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            // A success entry with status and duration is recorded for every response, including
            // error statuses, before they are examined.
            var diagnostic = DiagnosticWriter.Current;
            diagnostic?.Record(
                "api",
                operation,
                $"request_id={requestId}; http_status={(int)response.StatusCode}; duration_ms={stopwatch.ElapsedMilliseconds}",
                "info",
                requestId);
            if (!response.IsSuccessStatusCode)
            {
                // The code is taken from the error property, or else from a string detail
                // property. A body that is not JSON keeps server_unavailable.
                var code = "server_unavailable";
                try
                {
                    using var document = JsonDocument.Parse(raw);
                    if (document.RootElement.TryGetProperty("error", out var errorProperty))
                        code = errorProperty.GetString() ?? code;
                    else if (document.RootElement.TryGetProperty("detail", out var detailProperty)
                        && detailProperty.ValueKind == JsonValueKind.String)
                        code = detailProperty.GetString() ?? code;
                }
                catch (JsonException) { }
                // A retry happens only for a 401 on an authorized first attempt whose code is not
                // one of the three terminal ones. The retry passes retry false, so a second 401 is
                // thrown.
                var authenticationFailure =
                    response.StatusCode == HttpStatusCode.Unauthorized
                    && authorized
                    && retry
                    && code is not ("session_revoked" or "invalid_refresh" or "device_disabled");
                if (authenticationFailure)
                {
                    await RefreshAsync(ct, capturedAccess);
                    // Exceptions from the nested call are recorded by its own catch and then again
                    // by this method's catch.
                    return await SendAsync<T>(method, route, body, true, ct, false);
                }
                // A server-side permit/session rejection is authoritative: invalidate the
                // cached configuration.
                if ((response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    && (authorized || route == "refresh"))
                    await ClearConfigurationAsync();
                // The status is kept with the code so that callers can tell auth failures from
                // server errors.
                throw new AccountApiException(code, (int)response.StatusCode);
            }
            // A 204 returns default, which is null for reference types. A body that deserializes
            // to null becomes a 502 invalid_response.
            if (response.StatusCode == HttpStatusCode.NoContent) return default!;
            return JsonSerializer.Deserialize<T>(raw, Json) ?? throw new AccountApiException("invalid_response", 502);
        }
        catch (Exception exception)
        {
            // The failure entry carries the API code or transport_failed. The bare throw then
            // rethrows the original exception with its stack intact.
            DiagnosticWriter.Current?.Record(
                "api",
                operation,
                $"request_id={requestId}; duration_ms={stopwatch.ElapsedMilliseconds}; {exception.GetType().Name}: {(exception as AccountApiException)?.Code ?? "transport_failed"}",
                "warning",
                requestId);
            throw;
        }
    }

    /// <summary>
    /// This GET to the account site sends no bearer, does no refresh or retry and records no
    /// diagnostics. On error it reads only the error property, not detail.
    /// </summary>
    private async Task<T> SendAccountGetAsync<T>(string url, CancellationToken ct)
    {
        var clientId = await EnsureClientInstanceIdAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-Request-ID", Guid.NewGuid().ToString());
        if (clientId is not null)
            request.Headers.Add("X-ZentaFen-Client-ID", clientId);
        using var response = await _http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var code = "server_unavailable";
            try
            {
                using var document = JsonDocument.Parse(raw);
                if (document.RootElement.TryGetProperty("error", out var errorProperty))
                    code = errorProperty.GetString() ?? code;
            }
            catch (JsonException) { }

            throw new AccountApiException(code, (int)response.StatusCode);
        }

        return JsonSerializer.Deserialize<T>(raw, Json) ?? throw new AccountApiException("invalid_response", 502);
    }

    /// <summary>
    /// This works like SendAccountGetAsync but posts a JSON body and takes an explicit bearer
    /// instead of the session token. A null bearer sends the request unauthenticated.
    /// </summary>
    private async Task<T> SendAccountAsync<T>(string url, object body, string? bearer, CancellationToken ct)
    {
        var clientId = await EnsureClientInstanceIdAsync();
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: Json) };
        request.Headers.Add("X-Request-ID", Guid.NewGuid().ToString());
        if (clientId is not null) request.Headers.Add("X-ZentaFen-Client-ID", clientId);
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await _http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var code = "server_unavailable";
            try
            {
                using var document = JsonDocument.Parse(raw);
                if (document.RootElement.TryGetProperty("error", out var errorProperty))
                    code = errorProperty.GetString() ?? code;
            }
            catch (JsonException) { }

            throw new AccountApiException(code, (int)response.StatusCode);
        }

        return JsonSerializer.Deserialize<T>(raw, Json) ?? throw new AccountApiException("invalid_response", 502);
    }
}
