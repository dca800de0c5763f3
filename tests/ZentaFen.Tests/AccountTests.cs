using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZentaFen.Core;

namespace ZentaFen.Tests;

/// <summary>
/// Answers each request from the test's own function, recording method, path, body and bearer.
/// </summary>
public sealed class StubHandler(Func<string, string, JsonElement?, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Calls are recorded before respond runs, so a request whose response throws still appears
    /// here.
    /// </summary>
    public List<(string Method, string Path, JsonElement? Body, string? Bearer)> Calls { get; } = [];

    public static HttpResponseMessage Json(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var text = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        // A missing or empty body is recorded as null. Clone makes the element independent of the
        // JsonDocument it came from.
        JsonElement? body = string.IsNullOrEmpty(text) ? null : JsonDocument.Parse(text).RootElement.Clone();
        var path = request.RequestUri!.AbsolutePath;
        // Bearer is null when the request carries no Authorization header.
        Calls.Add((request.Method.Method, path, body, request.Headers.Authorization?.Parameter));
        return respond(request.Method.Method, path, body);
    }
}

/// <summary>
/// Keeps the tokens in memory, so tests can seed them and read back what the API saved.
/// </summary>
public sealed class MemorySessionStore : ISessionStore
{
    public SessionTokens? Tokens { get; set; }
    public Task<SessionTokens?> LoadAsync() => Task.FromResult(Tokens);
    public Task SaveAsync(SessionTokens tokens) { Tokens = tokens; return Task.CompletedTask; }
    public Task ClearAsync() { Tokens = null; return Task.CompletedTask; }
}

public class AccountApiTests
{
    const string Base = "https://account.test/api/v1/mobile/";

    /// <summary>
    /// Expiry times are relative to now: access in one hour, refresh in 30 days. The refresh token
    /// is "ref-" followed by the access token.
    /// </summary>
    static string TokensJson(string access) =>
        $"{{\"access_token\":\"{access}\",\"refresh_token\":\"ref-{access}\",\"access_expires_at\":\"{DateTimeOffset.UtcNow.AddHours(1):O}\",\"refresh_expires_at\":\"{DateTimeOffset.UtcNow.AddDays(30):O}\"}}";

    const string AccountJson = "{\"name\":\"Иван\",\"subscription\":{\"name\":\"Нет\",\"expires_at\":\"2020-01-01T00:00:00Z\",\"device_limit\":0},\"device_id\":null,\"can_connect\":false,\"bot_url\":\"https://t.me/bot\"}";

    static async Task<AccountApi> Api(StubHandler handler, ISessionStore store)
    {
        var api = new AccountApi(new HttpClient(handler) { BaseAddress = new Uri(Base) }, store);
        await api.InitializeAsync();
        return api;
    }

    [Fact]
    public async Task Telegram_login_start_poll_exchange_saves_the_session()
    {
        var store = new MemorySessionStore();
        var handler = new StubHandler((_, path, _) => path switch
        {
            "/api/v1/mobile/login/start" => StubHandler.Json(200, "{\"request_id\":\"l1\",\"secret\":\"sec-q9z-1\",\"verification_code\":\"code-q9z\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"telegram_url\":\"https://t.me/bot?start=l1\"}"),
            "/api/v1/mobile/login/l1/poll" => StubHandler.Json(200, "{\"status\":\"confirmed\"}"),
            "/api/v1/mobile/login/l1/exchange" => StubHandler.Json(200, TokensJson("acc-q9z-a1")),
            _ => StubHandler.Json(404, "{\"error\":\"not_found\"}")
        });
        var api = await Api(handler, store);

        var login = await api.StartLoginAsync("Мой ПК", default);
        Assert.True(await api.PollLoginAsync(login, default));
        await api.ExchangeAsync(login, default);

        Assert.Equal(("code-q9z", "acc-q9z-a1", true), (login.VerificationCode, store.Tokens?.AccessToken, api.HasSession));
        // Calls run in the order start, poll, exchange. Index 2 is therefore the exchange, and it
        // must carry the secret from the start reply.
        Assert.Equal("sec-q9z-1", handler.Calls[2].Body!.Value.GetProperty("secret").GetString());
        // The start request reports the platform as "windows".
        Assert.Equal("windows", handler.Calls[0].Body!.Value.GetProperty("device_platform").GetString());
    }

    [Fact]
    public async Task A_refresh_keeps_its_request_id_across_a_restart_and_a_401_refreshes_once_then_retries()
    {
        var store = new MemorySessionStore
        {
            Tokens = new SessionTokens("acc-q9z-expired", "ref-q9z-expired", DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1))
        };
        // While this is true, every refresh throws HttpRequestException, as a lost connection
        // would.
        var offline = true;
        var issued = 0;
        var meCalls = 0;
        // The "me" guard increments on every "me" request, so only the first one gets 401. issued
        // numbers the tokens t1, t2.
        var handler = new StubHandler((_, path, _) => path switch
        {
            "/api/v1/mobile/refresh" when offline => throw new HttpRequestException("offline"),
            "/api/v1/mobile/refresh" => StubHandler.Json(200, TokensJson("acc-q9z-t" + ++issued)),
            "/api/v1/mobile/me" when ++meCalls == 1 => StubHandler.Json(401, "{\"error\":\"token_expired\"}"),
            "/api/v1/mobile/me" => StubHandler.Json(200, AccountJson),
            _ => StubHandler.Json(404, "{}")
        });
        var first = await Api(handler, store);
        // The refresh fails offline, but its request id has already been saved in the store.
        await Assert.ThrowsAsync<HttpRequestException>(() => first.AccountAsync(default));
        var pending = store.Tokens!.PendingRefreshRequestId;
        offline = false;

        // A new AccountApi on the same store stands in for an app restart.
        var restarted = await Api(handler, store);
        var account = await restarted.AccountAsync(default);

        var refreshIds = handler.Calls.Where(x => x.Path.EndsWith("/refresh")).Select(x => x.Body!.Value.GetProperty("request_id").GetString()).ToArray();
        Assert.Equal("Иван", account.Name);
        Assert.NotNull(pending);
        // The failed refresh and the one after the restart send the same request id.
        Assert.Equal(pending, refreshIds[0]);
        Assert.Equal(pending, refreshIds[1]);
        // The 401 causes exactly one more refresh, with a new id, making three refreshes in all.
        Assert.NotEqual(pending, Assert.Single(refreshIds[2..]));
        // "me" is retried once, using the access token from the second refresh.
        Assert.Equal(["acc-q9z-t1", "acc-q9z-t2"], handler.Calls.Where(x => x.Path.EndsWith("/me")).Select(x => x.Bearer));
        // A completed refresh clears the pending id.
        Assert.Null(store.Tokens!.PendingRefreshRequestId);
    }

    [Fact]
    public async Task An_error_body_becomes_an_AccountApiException_with_its_code()
    {
        var store = new MemorySessionStore { Tokens = new SessionTokens("acc-q9z-a", "ref-q9z-a", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow.AddDays(1)) };
        // Every request gets 403 device_disabled.
        var api = await Api(new StubHandler((_, _, _) => StubHandler.Json(403, "{\"error\":\"device_disabled\"}")), store);

        var error = await Assert.ThrowsAsync<AccountApiException>(() => api.DevicesAsync(default));

        Assert.Equal(("device_disabled", 403), (error.Code, error.Status));
    }

    [Fact]
    public async Task Logout_clears_the_session_even_offline()
    {
        var store = new MemorySessionStore { Tokens = new SessionTokens("acc-q9z-a", "ref-q9z-a", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow.AddDays(1)) };
        // Every request fails, yet logout must still clear both the stored and the in-memory
        // session.
        var api = await Api(new StubHandler((_, _, _) => throw new HttpRequestException("offline")), store);

        await api.LogoutAsync(default);

        Assert.Null(store.Tokens);
        Assert.False(api.HasSession);
    }
}

public class SecureSessionStoreTests
{
    [Fact]
    public async Task Save_encrypts_load_round_trips_damage_loads_null_and_clear_removes()
    {
        using var temp = new TempFolder();
        var tokens = new SessionTokens("access-plain-q9z", "refresh-plain-q9z", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow.AddDays(30))
        {
            Configuration = new DeviceConfiguration(7, "https://doh.example/dns-query", "dot.example", DateTimeOffset.UtcNow.AddDays(30)),
            PendingRefreshRequestId = "request-1"
        };

        // Each step uses a new store, so the round trip goes through the files rather than shared
        // state.
        await new SecureSessionStore(temp.Path).SaveAsync(tokens);
        var loaded = await new SecureSessionStore(temp.Path).LoadAsync();
        var stored = Directory.GetFiles(temp.Path).Select(File.ReadAllBytes).Select(Encoding.UTF8.GetString).ToArray();

        Assert.Equal(tokens, loaded);
        // No file, the key file included, holds a token or the DoH host in plain text.
        Assert.DoesNotContain(stored, x => x.Contains("access-plain-q9z") || x.Contains("refresh-plain-q9z") || x.Contains("doh.example"));
        var file = Directory.GetFiles(temp.Path).Single(x => !x.EndsWith(".key"));
        var damaged = File.ReadAllBytes(file);
        // Flipping the last byte of the session file must make loading return null rather than
        // throw.
        damaged[^1] ^= 0xFF;
        File.WriteAllBytes(file, damaged);
        Assert.Null(await new SecureSessionStore(temp.Path).LoadAsync());
        // The session is saved again so that clear has a file to remove.
        await new SecureSessionStore(temp.Path).SaveAsync(tokens);
        await new SecureSessionStore(temp.Path).ClearAsync();
        Assert.Null(await new SecureSessionStore(temp.Path).LoadAsync());
        Assert.False(File.Exists(file));
    }
}
