using System.Security.Cryptography;
using System.Text;
using ZentaFen.Core;

namespace ZentaFen.Tests;

public class AccountRepositoryTests
{
    /// <summary>
    /// Builds the "me" reply. A null device id is written as the JSON literal null, and the flag is
    /// lower-cased because bool.ToString gives "True".
    /// </summary>
    static string Account(int? deviceId, bool canConnect) =>
        $"{{\"name\":\"Иван\",\"subscription\":{{\"name\":\"Год\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"device_limit\":3}},\"device_id\":{(deviceId?.ToString() ?? "null")},\"can_connect\":{canConnect.ToString().ToLowerInvariant()},\"bot_url\":\"https://t.me/bot\"}}";

    /// <summary>
    /// The round-trip "O" format keeps the offset, so the parsed expiry is exactly the instant the
    /// test passed in.
    /// </summary>
    static string Config(DateTimeOffset expires) =>
        $"{{\"device_id\":7,\"doh_url\":\"https://doh-q9z.example/dns-query\",\"dot_hostname\":\"dot-q9z.example\",\"subscription_expires_at\":\"{expires:O}\"}}";

    /// <summary>
    /// The respond function gets the method and the route below the mobile API base, for example
    /// "device/register". The slice assumes every request path starts with that base.
    /// </summary>
    static async Task<(AccountRepository, StubHandler)> Repository(Func<string, string, HttpResponseMessage> respond)
    {
        // The access token is still valid for an hour, and none of the routes supplied by these
        // tests answers "refresh".
        var store = new MemorySessionStore { Tokens = new SessionTokens("acc-q9z-repo", "ref-q9z-repo", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow.AddDays(1)) };
        var handler = new StubHandler((method, path, _) => respond(method, path["/api/v1/mobile/".Length..]));
        var api = new AccountApi(new HttpClient(handler) { BaseAddress = new Uri("https://account.test/api/v1/mobile/") }, store);
        await api.InitializeAsync();
        return (new AccountRepository(api), handler);
    }

    [Fact]
    public async Task The_first_refresh_registers_this_device_and_fetches_its_configuration()
    {
        // Set when the register route is hit, so every "me" reply after it reports device 7.
        var registered = false;
        // The assignment inside the register arm both sets the flag and selects the device body.
        var (repository, handler) = await Repository((method, route) => route switch
        {
            "me" => StubHandler.Json(200, Account(registered ? 7 : null, true)),
            "device/register" => StubHandler.Json(200, (registered = true) ? "{\"id\":7,\"name\":\"PC\",\"platform\":\"windows\",\"is_current\":true,\"is_active\":true,\"is_blocked\":false,\"revoked\":false}" : ""),
            "device/config" => StubHandler.Json(200, Config(DateTimeOffset.UtcNow.AddDays(30))),
            _ => StubHandler.Json(404, "{}")
        });

        var snapshot = await repository.RefreshAsync(register: true, default);

        // Device 7 and the DoT host show that the device was registered and its configuration
        // fetched in the same refresh.
        Assert.Equal((7, "dot-q9z.example", false), (snapshot.Account.DeviceId, snapshot.Configuration?.DotHostname, snapshot.ReplacementRequired));
        Assert.Same(snapshot.Configuration, repository.LastConfiguration);
        // The refresh registers exactly once.
        Assert.Single(handler.Calls, x => x.Path.EndsWith("/device/register"));
    }

    [Fact]
    public async Task At_the_device_limit_a_replacement_is_required_and_no_configuration_fetched()
    {
        // At the device limit, the register route answers 409 with device_limit_reached.
        var (repository, handler) = await Repository((_, route) => route switch
        {
            "me" => StubHandler.Json(200, Account(null, true)),
            "device/register" => StubHandler.Json(409, "{\"error\":\"device_limit_reached\"}"),
            _ => StubHandler.Json(404, "{}")
        });

        var snapshot = await repository.RefreshAsync(register: true, default);

        // The limit is reported on the snapshot, not thrown, and the configuration is neither
        // returned nor requested.
        Assert.True(snapshot.ReplacementRequired);
        Assert.Null(snapshot.Configuration);
        Assert.DoesNotContain(handler.Calls, x => x.Path.EndsWith("/device/config"));
    }

    [Fact]
    public async Task An_expired_subscription_throws_and_keeps_the_last_configuration()
    {
        // The config route reads this variable through the closure, so a later change alters what
        // the next refresh receives.
        var expires = DateTimeOffset.UtcNow.AddDays(30);
        var (repository, _) = await Repository((_, route) => route switch
        {
            "me" => StubHandler.Json(200, Account(7, true)),
            "device/config" => StubHandler.Json(200, Config(expires)),
            _ => StubHandler.Json(404, "{}")
        });
        var first = await repository.RefreshAsync(register: true, default);
        // A past expiry makes the second refresh see an inactive subscription.
        expires = DateTimeOffset.UtcNow.AddMinutes(-1);

        var error = await Assert.ThrowsAsync<AccountApiException>(() => repository.RefreshAsync(register: true, default));

        Assert.Equal("subscription_inactive", error.Code);
        // The failed refresh leaves the earlier configuration in place.
        Assert.Same(first.Configuration, repository.LastConfiguration);
    }
}

public class UpdateDownloaderTests
{
    static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer bytes for the test");
    /// <summary>
    /// Convert.ToHexString gives upper-case digits. The artifact below passes a lower-case copy, so
    /// the hash comparison has to ignore case.
    /// </summary>
    static readonly string Hash = Convert.ToHexString(SHA256.HashData(Installer));

    static HttpClient Serving(byte[] body) =>
        new(new StubHandler((_, _, _) => new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) }));

    [Fact]
    public async Task A_good_file_is_kept_reported_and_verifies()
    {
        using var temp = new TempFolder();
        var progress = new List<int>();
        var artifact = new UpdateArtifact("https://updates.example/setup.exe", Installer.Length, Hash.ToLowerInvariant());

        var path = await UpdateDownloader.DownloadAsync(artifact, temp.Path, new SyncProgress(progress), Serving(Installer));

        Assert.Equal(Installer, File.ReadAllBytes(path));
        // The last progress report is 100 once the whole body has arrived.
        Assert.Equal(100, progress[^1]);
        await UpdateDownloader.VerifyAsync(path, artifact);
        // Appending changes both the length and the hash, so a later check of the kept file fails.
        File.AppendAllText(path, "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.VerifyAsync(path, artifact));
    }

    /// <summary>
    /// With one extra byte the size error wins even though the hash is also wrong. With the true
    /// size, the hash check is the one that fails.
    /// </summary>
    [Theory]
    [InlineData(1, "Размер установщика не совпадает. Повторите проверку обновлений.")]
    [InlineData(0, "Проверка установщика не пройдена. Скачайте обновление повторно.")]
    public async Task A_wrong_length_or_hash_is_rejected_and_leaves_no_file(int extraSize, string message)
    {
        using var temp = new TempFolder();
        var artifact = new UpdateArtifact("https://updates.example/setup.exe", Installer.Length + extraSize, new string('0', 64));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadAsync(artifact, temp.Path, null, Serving(Installer)));

        Assert.Equal(message, error.Message);
        // A rejected download leaves no partial file in the target folder.
        Assert.Empty(Directory.GetFiles(temp.Path));
    }

    /// <summary>
    /// The rows are plain http, a relative URL, a negative size and a three-character hash. 'A'
    /// repeated 64 times is valid hex, so each row has exactly one bad field.
    /// </summary>
    [Theory]
    [InlineData("http://updates.example/setup.exe", 1, "A")]
    [InlineData("setup.exe", 1, "A")]
    [InlineData("https://updates.example/setup.exe", -1, "A")]
    [InlineData("https://updates.example/setup.exe", 1, "XYZ")]
    public async Task An_artifact_that_cannot_be_used_safely_is_refused_before_downloading(string url, long size, string hashDigit)
    {
        using var temp = new TempFolder();
        // StubHandler records a call before running respond, so an empty Calls list proves that no
        // request was sent.
        var handler = new StubHandler((_, _, _) => throw new InvalidOperationException("no request expected"));
        var artifact = new UpdateArtifact(url, size, hashDigit.Length == 1 ? new string(hashDigit[0], 64) : hashDigit);

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadAsync(artifact, temp.Path, null, new HttpClient(handler)));
        Assert.Empty(handler.Calls);
    }

    /// <summary>
    /// Records each report on the caller's thread. Progress&lt;T&gt; posts reports asynchronously,
    /// so its last value could arrive after the asserts.
    /// </summary>
    sealed class SyncProgress(List<int> values) : IProgress<int>
    {
        public void Report(int value) => values.Add(value);
    }
}

public class ConnectionStartupTests
{
    /// <summary>
    /// Answers "settings" with the given settings and each "connect" with the next queued answer.
    /// </summary>
    sealed class FakeBackend(AppSettings settings, params BackendResponse[] connects) : IDnsBackend
    {
        /// <summary>
        /// Dequeue throws InvalidOperationException if startup sends more connects than there are
        /// queued answers.
        /// </summary>
        readonly Queue<BackendResponse> _connects = new(connects);
        public List<BackendRequest> Sent { get; } = [];

        public Task<BackendResponse> SendAsync(BackendRequest request, int timeoutMs = 5000, CancellationToken ct = default)
        {
            // List<T> is not thread-safe, and the lock guards adds made while another send is
            // running.
            lock (Sent) Sent.Add(request);
            // Every command other than "settings" is answered as a connect.
            return Task.FromResult(request.Command == "settings"
                ? new BackendResponse { Success = true, Settings = settings, Status = new ServiceStatus(ConnectionState.Disconnected, "") }
                : _connects.Dequeue());
        }
    }

    static BackendResponse Connected => new() { Success = true, Status = new ServiceStatus(ConnectionState.Connected, "DNS ZentaFen работает") };

    /// <summary>
    /// This delay never ends by itself, only on cancellation. Any retry in these tests must
    /// therefore come from a wake such as NotifyNetworkAvailable.
    /// </summary>
    static Task NeverEnding(TimeSpan _, CancellationToken ct) => Task.Delay(Timeout.Infinite, ct);

    [Fact]
    public async Task A_user_start_connects_to_the_resolved_target_even_with_autoconnect_off()
    {
        var backend = new FakeBackend(new AppSettings { AutoConnect = false }, Connected);
        // The resolved address and source are expected to reach the connect request unchanged.
        await using var startup = new ConnectionStartup(backend, _ => Task.FromResult<ConnectionTarget?>(new("tls://dns.example", "manual")), () => true, NeverEnding);

        startup.Start(userInitiated: true);
        await CoordinatorRig.Until(() => !startup.Status.Pending);

        var connect = Assert.Single(backend.Sent, x => x.Command == "connect");
        Assert.Equal(("tls://dns.example", "manual"), (connect.Address, connect.ConfigurationSource));
        Assert.Equal(new StartupStatus(false, ""), startup.Status);
    }

    [Fact]
    public async Task An_automatic_start_stops_when_autoconnect_is_off()
    {
        var backend = new FakeBackend(new AppSettings { AutoConnect = false });
        // The resolver throws if called, and an automatic start with AutoConnect off must end
        // without sending connect.
        await using var startup = new ConnectionStartup(backend, _ => throw new InvalidOperationException("not resolved"), () => true, NeverEnding);

        startup.Start();
        await CoordinatorRig.Until(() => !startup.Status.Pending);

        Assert.DoesNotContain(backend.Sent, x => x.Command == "connect");
    }

    [Fact]
    public async Task A_failed_connect_retries_and_a_network_wake_ends_the_wait()
    {
        // The first connect fails with a port-53 error and the second succeeds.
        var backend = new FakeBackend(new AppSettings(), new BackendResponse { Success = false, Error = "Порт 53 уже занят", Status = new ServiceStatus(ConnectionState.Error, "Ошибка") }, Connected);
        await using var startup = new ConnectionStartup(backend, _ => Task.FromResult<ConnectionTarget?>(new("tls://dns.example", "account")), () => true, NeverEnding);

        startup.Start(userInitiated: true);
        // While waiting to retry, the status stays pending and shows the last error.
        await CoordinatorRig.Until(() => startup.Status == new StartupStatus(true, "Порт 53 уже занят"));
        startup.NotifyNetworkAvailable();
        await CoordinatorRig.Until(() => !startup.Status.Pending);

        Assert.Equal(2, backend.Sent.Count(x => x.Command == "connect"));
        // The successful retry clears the message.
        Assert.Equal("", startup.Status.Message);
    }

    [Theory]
    [InlineData("session_revoked", 401)]
    [InlineData("subscription_inactive", 403)]
    public async Task An_account_refusal_stops_with_its_explanation(string code, int status)
    {
        var backend = new FakeBackend(new AppSettings());
        // A 401 or 403 refusal ends the start with the message from AccountMessages.Explain, and
        // no connect is sent.
        await using var startup = new ConnectionStartup(backend, _ => throw new AccountApiException(code, status), () => true, NeverEnding);

        startup.Start(userInitiated: true);
        await CoordinatorRig.Until(() => !startup.Status.Pending);

        Assert.Equal(AccountMessages.Explain(code), startup.Status.Message);
        Assert.DoesNotContain(backend.Sent, x => x.Command == "connect");
    }
}
