using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using ZentaFen.Core;

namespace ZentaFen.Tests;

/// <summary>
/// Each instance gets its own fresh temp directory. Dispose swallows deletion errors so cleanup
/// never fails a test.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zentafen-").FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

public class DiagnosticWriterTests
{
    [Fact]
    public async Task Record_is_flushed_to_events_jsonl_and_cleaned()
    {
        using var temp = new TempFolder();
        await using var writer = new DiagnosticWriter(temp.Path);

        writer.Record("test", "probe", "query to mail.example.org");
        // The flush is awaited before reading so the recorded event is in the file.
        await writer.FlushAsync();

        var events = File.ReadAllLines(Path.Combine(temp.Path, "events.jsonl")).Select(x => JsonSerializer.Deserialize<DiagnosticEvent>(x)!).ToArray();
        // The message is stored cleaned, with the domain replaced, and is tagged with this
        // writer's RunId.
        Assert.Contains(events, x => x.Code == "probe" && x.Message == "query to [domain]" && x.RunId == writer.RunId);
    }

    [Fact]
    public async Task Incident_captures_for_two_minutes_and_takes_an_outcome_only_then()
    {
        using var temp = new TempFolder();
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var writer = new DiagnosticWriter(temp.Path, clock);

        // The same trigger within the window returns the open incident's id instead of starting a
        // new one.
        var id = writer.Incident("connect_failed", "boom");
        Assert.Equal(id, writer.Incident("connect_failed", "again"));
        writer.Record("test", "inside", "during");
        writer.Outcome("Восстановлено");
        // Three minutes passes the two-minute window, so the later outcome is ignored and the
        // later record carries no incident id.
        clock.Advance(TimeSpan.FromMinutes(3));
        writer.Outcome("Поздно");
        writer.Record("test", "outside", "after");

        Assert.Equal("Восстановлено", Assert.Single(writer.Incidents).Outcome);
        Assert.Equal(id, writer.Recent.Single(x => x.Code == "inside").IncidentId);
        Assert.Null(writer.Recent.Single(x => x.Code == "outside").IncidentId);
        // Once the window has closed, a new incident gets a fresh id.
        Assert.NotEqual(id, writer.Incident("proxy_exit", "new"));
    }

    [Fact]
    public async Task A_run_that_did_not_dispose_is_reported_as_unclean_by_the_next()
    {
        using var temp = new TempFolder();
        // Left undisposed so its running marker stays in the folder, as after a crash.
        var crashed = new DiagnosticWriter(temp.Path);
        await using (var next = new DiagnosticWriter(temp.Path))
            Assert.Contains(next.Incidents, x => x.Trigger == "unclean_exit");
        // Disposing the first writer late must still remove the running marker.
        await crashed.DisposeAsync();

        Assert.False(File.Exists(Path.Combine(temp.Path, "running")));
        await using var clean = new DiagnosticWriter(temp.Path);
        // After both writers shut down properly, no further unclean exit is reported and a single
        // incident remains.
        Assert.Single(clean.Incidents);
    }

    [Fact]
    public async Task Export_zips_summary_events_and_technical_logs_with_addresses_aliased()
    {
        using var temp = new TempFolder();
        var technical = Directory.CreateDirectory(Path.Combine(temp.Path, "logs")).FullName;
        // Only Connection.log is expected in the export; Other.log must be left out.
        File.WriteAllText(Path.Combine(technical, "Connection.log"), "2026-12-13 10:00:00.000 server 192.0.2.7\n");
        File.WriteAllText(Path.Combine(technical, "Other.log"), "skip");
        var diagnostics = Path.Combine(temp.Path, "diag");
        await using var writer = new DiagnosticWriter(diagnostics);
        writer.Record("test", "address", "peer 192.0.2.7");
        var zip = Path.Combine(temp.Path, "export.zip");

        await writer.ExportAsync(zip, technical);

        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(x => x.FullName).ToArray();
        // Subset takes the superset first, so every listed entry must be present while extra
        // entries are allowed.
        Assert.Subset(names.ToHashSet(), new HashSet<string> { "manifest.json", "summary.txt", "incidents.json", "events/events.jsonl", "technical/Connection.log" });
        Assert.DoesNotContain("technical/Other.log", names);
        foreach (var entry in new[] { "events/events.jsonl", "technical/Connection.log" })
        {
            using var reader = new StreamReader(archive.GetEntry(entry)!.Open());
            var text = reader.ReadToEnd();
            // Both the diagnostic events and the copied technical log must have IP addresses
            // replaced by aliases.
            Assert.DoesNotContain("192.0.2.7", text);
            Assert.Contains("[p-", text);
        }
    }
}

public class AtomicJsonStoreTests
{
    [Fact]
    public async Task Save_then_load_round_trips_and_a_malformed_file_loads_as_new()
    {
        using var temp = new TempFolder();
        // The state subfolder does not exist yet, so saving must create it.
        var store = new AtomicJsonStore<AppSettings>(Path.Combine(temp.Path, "state", "settings.json"));

        await store.SaveAsync(new AppSettings { MaxQueryEntries = 321, Theme = "Dark" });
        // A separate store instance reads the file back, so the values come from disk.
        var loaded = await new AtomicJsonStore<AppSettings>(store.Path).LoadAsync();
        File.WriteAllText(store.Path, "{ not json");

        Assert.Equal((321, "Dark"), (loaded.MaxQueryEntries, loaded.Theme));
        // Unreadable JSON yields fresh settings, with MaxQueryEntries at 5000, instead of
        // throwing.
        Assert.Equal(5000, (await store.LoadAsync()).MaxQueryEntries);
    }
}

public class DailyReportSenderTests
{
    [Fact]
    public async Task Sends_again_only_24_hours_after_a_success_unless_manual()
    {
        using var temp = new TempFolder();
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var uploads = new List<string>();
        var created = 0;
        // Each generated report gets a new number, so the uploads show which sends built a new
        // payload.
        var sender = new DailyReportSender(temp.Path, () => Task.FromResult("report-" + ++created), x => { uploads.Add(x); return Task.CompletedTask; }, clock);

        Assert.True(await sender.SendAsync());
        clock.Advance(TimeSpan.FromHours(23));
        // Twenty-three hours after a success is too early. A manual send ignores the wait, and at
        // 47 hours a scheduled send goes through again.
        Assert.False(await sender.SendAsync());
        Assert.True(await sender.SendAsync(manual: true));
        clock.Advance(TimeSpan.FromHours(24));
        Assert.True(await sender.SendAsync());

        Assert.Equal(["report-1", "report-2", "report-3"], uploads);
    }

    [Fact]
    public async Task A_failed_upload_waits_an_hour_and_then_resends_the_pending_payload()
    {
        using var temp = new TempFolder();
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var fail = true;
        var created = 0;
        var uploads = new List<string>();
        var sender = new DailyReportSender(temp.Path, () => Task.FromResult("report-" + ++created),
            x => fail ? throw new HttpRequestException("offline") : Task.Run(() => uploads.Add(x)), clock);

        await Assert.ThrowsAsync<HttpRequestException>(() => sender.SendAsync());
        fail = false;
        clock.Advance(TimeSpan.FromMinutes(59));
        // At 59 minutes the retry delay has not passed, so nothing is sent.
        Assert.False(await sender.SendAsync());
        clock.Advance(TimeSpan.FromMinutes(2));
        Assert.True(await sender.SendAsync());

        Assert.Equal(["report-1"], uploads);
        // The retry reuses the pending payload, so the generator ran only once.
        Assert.Equal(1, created);
    }
}

public class UserTextTests
{
    [Fact]
    public void AccountMessages_explains_known_codes_and_wraps_unknown_ones()
    {
        Assert.Equal("Нужна активная подписка. Откройте Telegram.", AccountMessages.Explain("subscription_inactive"));
        Assert.Equal("Сессия истекла. Войдите в аккаунт заново.", AccountMessages.Explain("invalid_refresh"));
        // An unknown code is put in parentheses inside a generic message.
        Assert.Equal("Не удалось выполнить запрос (teapot). Повторите позже.", AccountMessages.Explain("teapot"));
    }

    [Theory]
    [InlineData(ConnectionState.Error, DnsHealthState.Healthy, true, false, "Ошибка", "", false)]
    [InlineData(ConnectionState.Connected, DnsHealthState.Healthy, false, false, "ZentaFen включён", "Нет интернета — ждём восстановления", true)]
    [InlineData(ConnectionState.Connected, DnsHealthState.Recovering, true, false, "ZentaFen включён", "Восстанавливаем работу DNS", true)]
    [InlineData(ConnectionState.Connected, DnsHealthState.AccessDenied, true, false, "ZentaFen включён", "Сервер отклонил запрос — проверяем доступ", true)]
    [InlineData(ConnectionState.Connected, DnsHealthState.Healthy, true, false, "ZentaFen включён", "", true)]
    [InlineData(ConnectionState.Connected, DnsHealthState.Healthy, true, true, "ZentaFen включён", "Слабый интернет или нет ответа от сервера", true)]
    [InlineData(ConnectionState.Connected, DnsHealthState.Checking, true, false, "ZentaFen включён", "Проверяем доступность DNS", true)]
    [InlineData(ConnectionState.Connected, DnsHealthState.Degraded, true, false, "ZentaFen включён", "Слабый интернет или нет ответа от сервера", true)]
    public void ConnectionPresentation_orders_notices_by_priority(ConnectionState state, DnsHealthState health, bool network, bool apiDown, string title, string notice, bool enabled)
    {
        var status = new ServiceStatus(state, "Ошибка") { Health = health };

        Assert.Equal(new ConnectionPresentation(title, notice, enabled), ConnectionPresentation.From(status, network, apiDown));
    }

    [Theory]
    [InlineData(true, true, false, "Заблокирован")]
    [InlineData(false, true, false, "Разрешён")]
    [InlineData(false, true, true, "Отключён")]
    [InlineData(false, false, false, "Отключён")]
    public void AccountDevice_access_text(bool blocked, bool active, bool revoked, string text)
    {
        Assert.Equal(text, new AccountDevice(1, "PC", "windows", true, active, blocked, revoked).AccessText);
    }

    [Fact]
    public void AccountDevice_platform_text()
    {
        // Known platform codes get display names, and "Linux" in mixed case comes out as Linux.
        Assert.Equal(["Windows", "iPhone / iPad", "Linux"],
            new[] { "windows", "ios", "Linux" }.Select(x => new AccountDevice(1, "d", x, false, true, false, false).PlatformText));
    }
}

public class AdapterDnsSnapshotTests
{
    [Fact]
    public void WithoutLoopbackDns_drops_loopback_and_turns_an_emptied_family_automatic()
    {
        // Loopback is removed per family. IPv6 loses its only server and turns automatic, while
        // IPv4 keeps one and stays manual.
        var snapshot = new AdapterDnsSnapshot("Ethernet", 4, false, false, ["127.0.0.1", "192.0.2.53"], ["::1"]);

        var cleaned = snapshot.WithoutLoopbackDns();

        Assert.Equal(["192.0.2.53"], cleaned.Ipv4Servers);
        Assert.Empty(cleaned.Ipv6Servers);
        Assert.Equal((false, true), (cleaned.AutomaticV4, cleaned.AutomaticV6));
    }

    [Fact]
    public void Legacy_dhcp_flags_from_state_json_force_automatic()
    {
        // A legacy dhcpV4 flag forces automatic IPv4 even though automaticV4 is false. With
        // ipv6Enabled false, no IPv6 DNS is required.
        var snapshot = JsonSerializer.Deserialize<AdapterDnsSnapshot>(
            "{\"interfaceAlias\":\"Wi-Fi\",\"interfaceIndex\":7,\"automaticV4\":false,\"automaticV6\":false,\"ipv4Servers\":[\"192.0.2.53\"],\"ipv6Servers\":[\"2001:db8::53\"],\"interfaceId\":\"x\",\"ipv6Enabled\":false,\"dhcpV4\":true}",
            ClientJson.Options)!;

        Assert.Equal((true, false, false), (snapshot.EffectiveAutomaticV4, snapshot.EffectiveAutomaticV6, snapshot.RequiresIpv6Dns));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("2001:db8::1", true)]
    [InlineData("0.1.2.3", true)]
    [InlineData("127.0.0.53", true)]
    [InlineData("169.254.1.1", true)]
    [InlineData("10.255.255.2", true)]
    [InlineData("255.255.255.255", true)]
    [InlineData("192.0.2.53", false)]
    public void IsInvalidOrTunnelDnsV4(string? ip, bool invalid) => Assert.Equal(invalid, AdapterDnsSnapshot.IsInvalidOrTunnelDnsV4(ip));

    [Theory]
    [InlineData(" ", true)]
    [InlineData("192.0.2.53", true)]
    [InlineData("::1", true)]
    [InlineData("::", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fec0::1", true)]
    [InlineData("2001:db8::53", false)]
    public void IsInvalidOrTunnelDnsV6(string? ip, bool invalid) => Assert.Equal(invalid, AdapterDnsSnapshot.IsInvalidOrTunnelDnsV6(ip));
}

public class AutostartTaskTests
{
    const string Exe = @"C:\Program Files\ZentaFen DNS\ZentaFen.Startup.exe";
    const string Sid = "S-1-5-21-1000";

    [Fact]
    public void Created_task_matches_its_own_program_and_user()
    {
        var xml = AutostartTask.Create(Exe, Sid);

        // The program may be given quoted, but a different path or user SID must not match.
        Assert.True(AutostartTask.Matches(xml, "\"" + Exe + "\"", Sid));
        Assert.False(AutostartTask.Matches(xml, @"C:\Other.exe", Sid));
        Assert.False(AutostartTask.Matches(xml, Exe, "S-1-5-21-2000"));
    }

    [Theory]
    [InlineData("<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>", "<MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>")]
    [InlineData("<LogonTrigger><Enabled>true", "<LogonTrigger><Enabled>false")]
    [InlineData("--minimized --autostart", "--autostart")]
    [InlineData("<RunLevel>HighestAvailable</RunLevel>", "<RunLevel>LeastPrivilege</RunLevel>")]
    public void A_changed_field_no_longer_matches(string original, string changed)
    {
        Assert.False(AutostartTask.Matches(AutostartTask.Create(Exe, Sid).Replace(original, changed), Exe, Sid));
    }

    [Fact]
    public void Create_refuses_blank_values()
    {
        Assert.Throws<ArgumentException>(() => AutostartTask.Create(" ", Sid));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData(new byte[] { }, true)]
    [InlineData(new byte[] { 0x02, 0, 0 }, true)]
    [InlineData(new byte[] { 0x03, 0, 0 }, false)]
    public void IsStartupApprovedEnabled(byte[]? data, bool enabled) => Assert.Equal(enabled, AutostartTask.IsStartupApprovedEnabled(data));
}
