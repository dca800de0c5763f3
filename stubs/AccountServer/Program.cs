// Stand-in for the ZentaFen account server (the routes AccountApi calls under /api/v1/mobile/ and
// /api/v1/account/), which can't be had here. In memory, on the loopback address and port given on
// the command line: `dotnet run --project stubs/AccountServer -- 127.0.0.1 5080`. It stands in for
// a paid service and never grants a subscription: `me` answers can_connect false and the paid
// routes answer subscription_inactive. Its "mail" is a console line with the code; two stand-in
// routes play the Telegram bot's confirmation and Google's completed sign-in.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var address = args.Length > 0 ? args[0] : "127.0.0.1";
var port = args.Length > 1 ? args[1] : "5080";
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://{address}:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var accounts = new ConcurrentDictionary<string, Account>();
var sessions = new ConcurrentDictionary<string, Session>();
var mailCodes = new ConcurrentDictionary<string, string>();
var exchangeCodes = new ConcurrentDictionary<string, string>();
var browserTokens = new ConcurrentDictionary<string, string>();
var logins = new ConcurrentDictionary<string, Login>();
var polls = new ConcurrentDictionary<string, OAuthPoll>();
var refreshAnswers = new ConcurrentDictionary<string, object>();
var nextDevice = 0;

static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
static IResult Error(string code, int status) => Results.Json(new { error = code }, statusCode: status);
static string? Text(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
Account AccountFor(string email) => accounts.GetOrAdd(email, key => new Account(key.EndsWith("@t.me") ? "Пользователь Telegram" : key.Split('@')[0], []));

object Issue(Account account, JsonElement body)
{
    var device = new Device(Interlocked.Increment(ref nextDevice), Text(body, "device_name") ?? "Компьютер", Text(body, "device_platform") ?? "windows");
    lock (account) account.Devices.Add(device);
    var session = new Session(account, device, Token(), Token(), DateTimeOffset.UtcNow.AddMinutes(15), DateTimeOffset.UtcNow.AddDays(30));
    sessions[session.Access] = session;
    sessions[session.Refresh] = session;
    return new { AccessToken = session.Access, RefreshToken = session.Refresh, AccessExpiresAt = session.AccessExpires, RefreshExpiresAt = session.RefreshExpires };
}

Session? Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && sessions.TryGetValue(header[7..], out var session)
    && session.Access == header[7..] && session.AccessExpires > DateTimeOffset.UtcNow && !session.Revoked ? session : null;

object DeviceJson(Session session, Device device) => new
{
    device.Id, device.Name, device.Platform, IsCurrent = device == session.Device, IsActive = device.Enabled, IsBlocked = false, Revoked = device.Deleted
};

var account = app.MapGroup("/api/v1/account");
account.MapPost("/email/request", (JsonElement body) =>
{
    var email = Text(body, "email")?.Trim().ToLowerInvariant();
    if (email is null || !email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')) return Error("invalid_email", 400);
    var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    mailCodes[email] = code;
    Console.WriteLine($"[почта] {email}: код входа {code}");
    return Results.Json(new { Message = "Код отправлен на почту" });
});
account.MapPost("/email/verify", (JsonElement body) =>
{
    var email = Text(body, "email")?.Trim().ToLowerInvariant() ?? "";
    if (!mailCodes.TryGetValue(email, out var code) || code != Text(body, "code")?.Trim()) return Error("invalid_or_expired_code", 400);
    mailCodes.TryRemove(email, out _);
    var exchange = Token();
    exchangeCodes[exchange] = email;
    return Results.Json(new { ExchangeCode = exchange, ExpiresIn = 300 });
});
account.MapPost("/session/exchange", (JsonElement body) =>
{
    if (Text(body, "code") is not { } code || !exchangeCodes.TryRemove(code, out var email)) return Error("invalid_or_expired_code", 400);
    var grant = Token();
    browserTokens[grant] = email;
    return Results.Json(new { AccessToken = grant, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
});
account.MapPost("/mobile-session", (HttpRequest request, JsonElement body) =>
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !browserTokens.TryRemove(header[7..], out var email)) return Error("invalid_or_expired_auth", 401);
    return Results.Json(Issue(AccountFor(email), body));
});
account.MapGet("/oauth/google/start", (string return_uri) =>
{
    var poll = new OAuthPoll(Token(), Token());
    polls[poll.Id] = poll;
    var url = $"https://accounts.google.com/o/oauth2/v2/auth?client_id=stand-in&response_type=code&scope=email&redirect_uri={Uri.EscapeDataString(return_uri)}&state={poll.Id}";
    return Results.Json(new { AuthorizationUrl = url, PollId = poll.Id, PollSecret = poll.Secret });
});
account.MapPost("/oauth/poll", (JsonElement body) =>
{
    if (!polls.TryGetValue(Text(body, "poll_id") ?? "", out var poll) || poll.Secret != Text(body, "poll_secret")) return Error("invalid_or_expired_auth", 400);
    return Results.Json(new { Status = poll.ExchangeCode is null ? "pending" : "complete", poll.ExchangeCode, ExpiresAt = poll.ExchangeCode is null ? (DateTimeOffset?)null : DateTimeOffset.UtcNow.AddMinutes(5) });
});

var mobile = app.MapGroup("/api/v1/mobile");
mobile.MapPost("/login/start", (JsonElement body) =>
{
    var login = new Login(Token(), Token(), RandomNumberGenerator.GetInt32(1000, 10000).ToString(), DateTimeOffset.UtcNow.AddMinutes(10), body.Clone());
    logins[login.Id] = login;
    return Results.Json(new { RequestId = login.Id, login.Secret, VerificationCode = login.Code, ExpiresAt = login.Expires, TelegramUrl = $"https://t.me/zentafen_bot?start={login.Id}" });
});
Login? OwnLogin(string id, JsonElement body) => logins.TryGetValue(id, out var login) && login.Secret == Text(body, "secret") ? login : null;
mobile.MapPost("/login/{id}/poll", (string id, JsonElement body) => OwnLogin(id, body) is { } login
    ? Results.Json(new { Status = login.Expires < DateTimeOffset.UtcNow ? "expired" : login.Status })
    : Error("login_expired", 404));
mobile.MapPost("/login/{id}/cancel", (string id, JsonElement body) =>
{
    if (OwnLogin(id, body) is not { } login) return Error("login_expired", 404);
    login.Status = "cancelled";
    return Results.Json(new { Status = login.Status });
});
mobile.MapPost("/login/{id}/exchange", (string id, JsonElement body) =>
{
    if (OwnLogin(id, body) is not { Status: "confirmed" } login || login.Expires < DateTimeOffset.UtcNow) return Error("login_expired", 400);
    logins.TryRemove(id, out _);
    return Results.Json(Issue(AccountFor("telegram-" + login.Id + "@t.me"), login.Device));
});
mobile.MapPost("/refresh", (JsonElement body) =>
{
    var requestId = Text(body, "request_id") ?? "";
    if (refreshAnswers.TryGetValue(requestId, out var answer)) return Results.Json(answer);
    if (!sessions.TryGetValue(Text(body, "token") ?? "", out var session) || session.Refresh != Text(body, "token") || session.Revoked || session.RefreshExpires < DateTimeOffset.UtcNow)
        return Error("invalid_refresh", 401);
    sessions.TryRemove(session.Access, out _);
    sessions.TryRemove(session.Refresh, out _);
    session.Access = Token();
    session.Refresh = Token();
    session.AccessExpires = DateTimeOffset.UtcNow.AddMinutes(15);
    sessions[session.Access] = session;
    sessions[session.Refresh] = session;
    answer = new { AccessToken = session.Access, RefreshToken = session.Refresh, AccessExpiresAt = session.AccessExpires, RefreshExpiresAt = session.RefreshExpires };
    refreshAnswers[requestId] = answer;
    return Results.Json(answer);
});
mobile.MapGet("/me", (HttpRequest request) => Authorized(request) is { } session
    ? Results.Json(new
    {
        session.Account.Name,
        Subscription = new { Name = "Нет подписки", ExpiresAt = DateTimeOffset.UnixEpoch, DeviceLimit = 0 },
        DeviceId = (int?)null,
        CanConnect = false,
        BotUrl = "https://t.me/zentafen_bot"
    })
    : Error("invalid_session", 401));
mobile.MapGet("/devices", (HttpRequest request) =>
{
    if (Authorized(request) is not { } session) return Error("invalid_session", 401);
    lock (session.Account) return Results.Json(session.Account.Devices.Where(x => !x.Deleted).Select(x => DeviceJson(session, x)).ToArray());
});
mobile.MapPatch("/devices/{id:int}", (HttpRequest request, int id, JsonElement body) =>
{
    if (Authorized(request) is not { } session) return Error("invalid_session", 401);
    lock (session.Account)
    {
        if (session.Account.Devices.FirstOrDefault(x => x.Id == id && !x.Deleted) is not { } device) return Error("device_not_found", 404);
        if (Text(body, "name") is { } name) device.Name = name.Trim();
        if (body.TryGetProperty("enabled", out var enabled) && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False) device.Enabled = enabled.GetBoolean();
        return Results.Json(DeviceJson(session, device));
    }
});
mobile.MapDelete("/devices/{id:int}", (HttpRequest request, int id) =>
{
    if (Authorized(request) is not { } session) return Error("invalid_session", 401);
    lock (session.Account)
    {
        if (session.Account.Devices.FirstOrDefault(x => x.Id == id && !x.Deleted) is not { } device) return Error("device_not_found", 404);
        device.Deleted = true;
        foreach (var other in sessions.Values.Where(x => x.Device == device)) other.Revoked = true;
        return Results.Json(DeviceJson(session, device));
    }
});
mobile.MapPost("/logout", (HttpRequest request) =>
{
    if (Authorized(request) is not { } session) return Error("invalid_session", 401);
    session.Revoked = true;
    return Results.Json(new { Status = "ok" });
});
// What a subscription pays for: no account here ever has one.
foreach (var (method, route) in new[] { ("GET", "/services"), ("POST", "/device/register"), ("GET", "/device/config"), ("GET", "/protection/policy") })
    mobile.MapMethods(route, [method], (HttpRequest request) => Authorized(request) is null ? Error("invalid_session", 401) : Error("subscription_inactive", 403));

// Stand-in routes for what happens outside the app: the Telegram bot confirms a login, Google completes a sign-in.
app.MapPost("/stand-in/telegram/{id}/confirm", (string id) =>
{
    if (!logins.TryGetValue(id, out var login) || login.Status != "pending") return Error("login_expired", 404);
    login.Status = "confirmed";
    return Results.Json(new { Status = login.Status });
});
app.MapPost("/stand-in/google/{pollId}/complete", (string pollId, string email) =>
{
    if (!polls.TryGetValue(pollId, out var poll)) return Error("invalid_or_expired_auth", 404);
    poll.ExchangeCode = Token();
    exchangeCodes[poll.ExchangeCode] = email.Trim().ToLowerInvariant();
    return Results.Json(new { Status = "complete" });
});

Console.WriteLine($"Стенд сервера аккаунтов: http://{address}:{port}/api/v1/mobile/");
app.Run();

sealed record Account(string Name, List<Device> Devices);
sealed class Device(int id, string name, string platform)
{
    public int Id { get; } = id;
    public string Name { get; set; } = name;
    public string Platform { get; } = platform;
    public bool Enabled { get; set; } = true;
    public bool Deleted { get; set; }
}
sealed class Session(Account account, Device device, string access, string refresh, DateTimeOffset accessExpires, DateTimeOffset refreshExpires)
{
    public Account Account { get; } = account;
    public Device Device { get; } = device;
    public string Access { get; set; } = access;
    public string Refresh { get; set; } = refresh;
    public DateTimeOffset AccessExpires { get; set; } = accessExpires;
    public DateTimeOffset RefreshExpires { get; } = refreshExpires;
    public bool Revoked { get; set; }
}
sealed record Login(string Id, string Secret, string Code, DateTimeOffset Expires, JsonElement Device)
{
    public string Status { get; set; } = "pending";
}
sealed record OAuthPoll(string Id, string Secret)
{
    public string? ExchangeCode { get; set; }
}
