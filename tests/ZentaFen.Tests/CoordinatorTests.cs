using Microsoft.Extensions.Time.Testing;
using ZentaFen.Core;
using ZentaFen.Service;

namespace ZentaFen.Tests;

/// <summary>
/// A coordinator on a temp ServicePaths with fake adapters, proxy and probes, as the service joins them.
/// </summary>
public sealed class CoordinatorRig : IAsyncDisposable
{
    public const string Upstream = "tls://dns.example";
    public TempFolder Temp { get; } = new();
    public ServicePaths Paths { get; }
    public FakeAdapters Adapters { get; } = new();
    public FakeProxy Proxy { get; } = new();
    public FakeProbe Probe { get; } = new();
    /// <summary>
    /// This is the time the coordinator sees. Tests advance it to cross the 90-second fallback
    /// window.
    /// </summary>
    public FakeTimeProvider Clock { get; } = new(DateTimeOffset.UtcNow);
    /// <summary>
    /// Read on every port check. Tests replace it to report who holds port 53.
    /// </summary>
    public Func<string?> PortOwner { get; set; } = () => "";
    public ConnectionCoordinator Coordinator { get; }

    public CoordinatorRig()
    {
        Paths = new ServicePaths(Temp.Path);
        Coordinator = new ConnectionCoordinator(Paths, Adapters, Probe, Proxy, _ => Task.FromResult(PortOwner()), _ => false, Clock);
    }

    public Task<BackendResponse> Send(string command, string? address = null, string? source = null, long sinceId = 0, AppSettings? settings = null) =>
        Coordinator.HandleAsync(new BackendRequest { Command = command, Address = address, ConfigurationSource = source, SinceId = sinceId, Settings = settings }, default);

    /// <summary>
    /// A new store on each call reads what the coordinator last wrote to disk.
    /// </summary>
    public Task<ServicePersistentState> State() => new AtomicJsonStore<ServicePersistentState>(Paths.StateFile).LoadAsync();

    /// <summary>
    /// A missing log reads as empty, so Until can poll before the first write.
    /// </summary>
    public string Log(string name) => File.Exists(Path.Combine(Paths.Logs, name)) ? File.ReadAllText(Path.Combine(Paths.Logs, name)) : "";

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 500 times at 10 ms, about five seconds, then asserts once more so that a
        // timeout fails the test.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        // The coordinator is disposed first because its state and logs live in the temp folder.
        await Coordinator.DisposeAsync();
        Temp.Dispose();
    }
}

public class CoordinatorConnectionTests
{
    [Fact]
    public async Task Connect_assigns_the_adapters_saves_the_snapshot_and_reaches_connected()
    {
        await using var rig = new CoordinatorRig();

        var response = await rig.Send("connect", CoordinatorRig.Upstream, "manual");

        var state = await rig.State();
        Assert.True(response.Success);
        Assert.Equal((ConnectionState.Connected, DnsHealthState.Healthy, "***.example", (long?)12), (response.Status.State, response.Status.Health, response.Status.MaskedUpstream, response.Status.LatencyMs));
        // Adapters are pointed at the local resolver address, which is also saved as
        // LocalDnsAddress.
        Assert.Equal("127.0.0.1", Assert.Single(rig.Adapters.Assigned).Address);
        Assert.True(state.WasConnected);
        Assert.Equal((CoordinatorRig.Upstream, "manual", "127.0.0.1"), (state.LastUpstream, state.ConfigurationSource, state.LocalDnsAddress));
        // The snapshot holds the adapter as it was before the change, for disconnect to restore.
        Assert.Equal("Ethernet", Assert.Single(state.AdapterSnapshots).InterfaceAlias);
        Assert.Contains("Подключение успешно: ***.example", rig.Log("Connection.log"));
    }

    /// <summary>
    /// The rows fail on an empty address, an unsupported scheme, an active VPN, a process on port
    /// 53 and a Windows service on port 53. None of them may touch the adapters, the proxy or the
    /// saved state.
    /// </summary>
    [Theory]
    [InlineData("", null, null, "Введите DNS-адрес")]
    [InlineData("http://dns.example", null, null, "Поддерживаются схемы https://, tls:// и dot://")]
    [InlineData(CoordinatorRig.Upstream, "WireGuard", null, "Отключите VPN (WireGuard): сторонний VPN перехватывает трафик и блокирует работу ZentaFen DNS")]
    [InlineData(CoordinatorRig.Upstream, null, "nginx (PID 4242)", "Не удалось автоматически завершить процесс, занявший порт 53: nginx (PID 4242)")]
    [InlineData(CoordinatorRig.Upstream, null, "svchost (PID 900; службы: Dnscache)", "Порт 53 занят службой Windows; системные службы автоматически не завершаются: svchost (PID 900; службы: Dnscache)")]
    public async Task Connect_fails_with_the_reason_and_leaves_the_adapters_alone(string address, string? vpn, string? portOwner, string error)
    {
        await using var rig = new CoordinatorRig();
        rig.Adapters.Vpn = vpn;
        rig.PortOwner = () => portOwner;

        var response = await rig.Send("connect", address);

        Assert.False(response.Success);
        Assert.Equal(error, response.Error);
        Assert.Empty(rig.Adapters.Assigned);
        Assert.False(rig.Proxy.IsRunning);
        Assert.False((await rig.State()).WasConnected);
    }

    [Fact]
    public async Task A_second_connect_to_the_same_upstream_only_saves_the_source()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream, "manual");

        await rig.Send("connect", CoordinatorRig.Upstream, "account");

        // A second connect to the same upstream neither restarts the proxy nor reassigns the
        // adapters.
        Assert.Equal(1, rig.Proxy.Starts);
        Assert.Single(rig.Adapters.Assigned);
        Assert.Equal("account", (await rig.State()).ConfigurationSource);
    }

    [Fact]
    public async Task Disconnect_restores_the_snapshot_and_ends_disconnected()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream);

        var response = await rig.Send("disconnect");

        var state = await rig.State();
        Assert.Equal(ConnectionState.Disconnected, response.Status.State);
        // The restore gets the saved Ethernet snapshot together with the local address it
        // replaces.
        Assert.Equal(("Ethernet", "127.0.0.1"), (Assert.Single(rig.Adapters.Restored).Adapters.Single().InterfaceAlias, rig.Adapters.Restored[0].Address));
        Assert.False(rig.Proxy.IsRunning);
        Assert.Equal((false, 0), (state.WasConnected, state.AdapterSnapshots.Count));
    }

    [Fact]
    public async Task Restoredns_falls_back_to_the_dhcp_reset_when_disconnect_fails()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream);
        // With the restore failing, restoredns falls back to a DHCP reset and still clears the
        // snapshots.
        rig.Adapters.RestoreFails = true;

        var response = await rig.Send("restoredns");

        Assert.Equal((ConnectionState.Disconnected, "Используется автоматический DNS (DHCP)"), (response.Status.State, response.Status.StatusText));
        Assert.Equal(1, rig.Adapters.Sanitized);
        Assert.False(rig.Proxy.IsRunning);
        Assert.Empty((await rig.State()).AdapterSnapshots);
    }

    /// <summary>
    /// After a crash, the snapshot is restored only while adapters still use the managed DNS.
    /// Either way the saved state is cleared and the query log format version becomes 2.
    /// </summary>
    [Theory]
    [InlineData(true, 1, ConnectionState.SystemDns)]
    [InlineData(false, 0, ConnectionState.Disconnected)]
    public async Task Initialize_restores_a_state_left_by_a_crash_only_while_adapters_still_use_it(bool stillManaged, int restores, ConnectionState final)
    {
        await using var rig = new CoordinatorRig();
        await new AtomicJsonStore<ServicePersistentState>(rig.Paths.StateFile).SaveAsync(new ServicePersistentState
        {
            WasConnected = true, LastUpstream = CoordinatorRig.Upstream, LocalDnsAddress = "127.0.0.1", AdapterSnapshots = rig.Adapters.Active
        });
        rig.Adapters.UsesManagedDns = stillManaged;

        await rig.Coordinator.InitializeAsync(default);

        var state = await rig.State();
        Assert.Equal(restores, rig.Adapters.Restored.Count);
        Assert.Equal(final, rig.Coordinator.Status.State);
        Assert.Equal((false, 0, 2), (state.WasConnected, state.AdapterSnapshots.Count, state.QueryLogFormatVersion));
    }

    [Fact]
    public async Task Releaseport_records_the_start_values_and_a_later_disconnect_restores_them()
    {
        await using var rig = new CoordinatorRig();
        var checks = 0;
        // The first port check finds SharedAccess holding port 53, and every later check finds the
        // port free.
        rig.PortOwner = () => ++checks == 1 ? "svchost (PID 900; службы: SharedAccess)" : "";

        var response = await rig.Send("releaseport");
        var recorded = (await rig.State()).ServiceStartValuesBeforeStop;
        await rig.Send("disconnect");

        Assert.Equal("Порт 53 освобождён", response.Status.StatusText);
        // These are the start types recorded before stopping. In the Windows service model, 3 is
        // manual, 2 is automatic and 4 is disabled.
        Assert.Equal(new Dictionary<string, int> { ["hns"] = 3, ["SharedAccess"] = 2 }, recorded);
        // hns is disabled and stopped before SharedAccess. On disconnect both start types are put
        // back and the services start in reverse order, SharedAccess first.
        Assert.Equal(["config hns 4", "stop hns", "config SharedAccess 4", "stop SharedAccess",
            "config hns 3", "config SharedAccess 2", "start SharedAccess", "start hns"], rig.Adapters.ServiceCalls);
        Assert.Empty((await rig.State()).ServicesStoppedByApp);
    }
}

public class CoordinatorRecoveryTests
{
    [Fact]
    public async Task A_health_check_of_a_working_path_is_healthy()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream);
        // The probe answers in 30 ms, which becomes the reported latency.
        rig.Probe.Health = () => 30;

        await rig.Coordinator.CheckHealthOnceAsync(default);

        Assert.Equal((ConnectionState.Connected, DnsHealthState.Healthy, (long?)30, 0), (rig.Coordinator.Status.State, rig.Coordinator.Status.Health, rig.Coordinator.Status.LatencyMs, rig.Coordinator.Status.ConsecutiveHealthFailures));
    }

    [Fact]
    public async Task A_refusing_server_falls_back_to_the_network_dns_with_access_denied()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream);
        // Rcode 5 (REFUSED) is not temporary, so a single check is enough to fall back, restore
        // the snapshot and stop the proxy.
        rig.Probe.Health = () => throw new DnsResponseException(5, "REFUSED");

        await rig.Coordinator.CheckHealthOnceAsync(default);

        var status = rig.Coordinator.Status;
        Assert.Equal((ConnectionState.SystemDns, DnsHealthState.AccessDenied, "REFUSED"), (status.State, status.Health, status.Error));
        Assert.Single(rig.Adapters.Restored);
        Assert.False(rig.Proxy.IsRunning);
    }

    [Fact]
    public async Task With_disconnect_on_poor_network_failures_over_90_seconds_fall_back()
    {
        await using var rig = new CoordinatorRig();
        // Falling back on a poor network only happens when this setting is on.
        await rig.Send("updatesettings", settings: new AppSettings { DisconnectOnPoorNetwork = true });
        await rig.Send("connect", CoordinatorRig.Upstream);
        rig.Probe.Health = () => throw new TimeoutException("Нет ответа");

        // Checks run 45 seconds apart. After two failures over 45 seconds the status is degraded
        // but still connected. The third failure, at 90 seconds, meets ShouldFallback's
        // thresholds.
        await rig.Coordinator.CheckHealthOnceAsync(default);
        rig.Clock.Advance(TimeSpan.FromSeconds(45));
        await rig.Coordinator.CheckHealthOnceAsync(default);
        var degraded = rig.Coordinator.Status;
        rig.Clock.Advance(TimeSpan.FromSeconds(45));
        await rig.Coordinator.CheckHealthOnceAsync(default);

        Assert.Equal((ConnectionState.Connected, DnsHealthState.ServerUnavailable, 2), (degraded.State, degraded.Health, degraded.ConsecutiveHealthFailures));
        Assert.Equal(ConnectionState.SystemDns, rig.Coordinator.Status.State);
        Assert.Equal("192.0.2.2", rig.Adapters.Assigned[0].Address);
        Assert.Contains("Слабое соединение: проверка 2", rig.Log("Recovery.log"));
    }

    [Fact]
    public async Task An_unexpected_proxy_exit_is_recovered_by_restarting_it()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream);

        // The crash is handled in the background, so the test waits for the recovery log line.
        rig.Proxy.Crash();
        await CoordinatorRig.Until(() => rig.Log("Recovery.log").Contains("Подключение успешно восстановлено"));

        Assert.Equal(2, rig.Proxy.Starts);
        Assert.True(rig.Proxy.IsRunning);
        Assert.Equal(ConnectionState.Connected, rig.Coordinator.Status.State);
    }

    [Fact]
    public async Task Suspend_then_resume_reconnects_and_asks_to_notify()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream);

        await rig.Coordinator.OnSuspendAsync(default);
        await rig.Coordinator.OnResumeAsync(default);

        // Suspend records that the connection was up. Resume reconnects, assigning the adapters a
        // second time.
        Assert.True((await rig.State()).WasConnectedBeforeSleep);
        Assert.Equal((ConnectionState.Connected, true), (rig.Coordinator.Status.State, rig.Coordinator.Status.NotifyRestoreSucceeded));
        Assert.Equal(2, rig.Adapters.Assigned.Count);
    }

    [Fact]
    public async Task A_network_change_reassigns_the_live_adapters_and_keeps_the_original_snapshot()
    {
        await using var rig = new CoordinatorRig();
        await rig.Send("connect", CoordinatorRig.Upstream);
        rig.Adapters.Active = [rig.Adapters.Active[0] with { Ipv4Servers = ["127.0.0.1"] },
            new("Wi-Fi", 9, false, true, ["192.0.2.54"], []) { InterfaceId = "6f1c2b1e-0000-4000-8000-000000000009", Ipv6Enabled = false }];

        await rig.Coordinator.OnNetworkChangedAsync(default);

        var snapshots = (await rig.State()).AdapterSnapshots;
        Assert.Equal(ConnectionState.Connected, rig.Coordinator.Status.State);
        Assert.Equal(["Ethernet", "Wi-Fi"], rig.Adapters.Assigned[^1].Adapters.Select(x => x.InterfaceAlias));
        // The Ethernet snapshot keeps its server from before the connect, not the managed address
        // the live adapter now shows.
        Assert.Equal(["192.0.2.53"], snapshots.Single(x => x.InterfaceIndex == 4).Ipv4Servers);
        // The new Wi-Fi adapter gets its own snapshot.
        Assert.Equal(2, snapshots.Count);
    }
}

public class CoordinatorCommandTests
{
    [Fact]
    public async Task Updatesettings_clamps_and_settings_returns_what_was_saved()
    {
        await using var rig = new CoordinatorRig();

        // 80,000 is clamped to 50,000, and the clamped value is the one saved.
        await rig.Send("updatesettings", settings: new AppSettings { MaxQueryEntries = 80_000, Theme = "Dark" });
        var response = await rig.Send("settings");

        Assert.Equal((50_000, "Dark"), (response.Settings!.MaxQueryEntries, response.Settings.Theme));
        Assert.Equal(50_000, (await rig.State()).Settings.MaxQueryEntries);
        // updatesettings with no settings fails with this message.
        Assert.Equal("Настройки не переданы", (await rig.Send("updatesettings")).Error);
    }

    [Fact]
    public async Task Logs_returns_the_queries_after_SinceId_and_clearlog_empties_them()
    {
        await using var rig = new CoordinatorRig();
        for (var id = 1; id <= 3; id++) rig.Proxy.Query(id);

        // Only ids greater than SinceId are returned, while QueryCount still counts all three
        // queries.
        var logs = await rig.Send("logs", sinceId: 1);
        await rig.Send("clearlog");

        Assert.Equal([2L, 3L], logs.Queries!.Select(x => x.Id));
        Assert.Equal(3, logs.Status.QueryCount);
        Assert.Empty((await rig.Send("logs")).Queries!);
    }

    /// <summary>
    /// Queries arrive from another thread while the test connects and disconnects 20 times.
    /// Counting them must not move the state off Connected.
    /// </summary>
    [Fact]
    public async Task Queries_counted_during_a_connect_leave_it_connected()
    {
        await using var rig = new CoordinatorRig();
        using var stop = new CancellationTokenSource();
        var queries = Task.Run(() => { for (long id = 1; !stop.IsCancellationRequested; id++) rig.Proxy.Query(id); });
        var states = new List<ConnectionState>();
        for (var i = 0; i < 20; i++)
        {
            await rig.Send("connect", CoordinatorRig.Upstream);
            await Task.Delay(2);
            states.Add(rig.Coordinator.Status.State);
            await rig.Send("disconnect");
        }
        stop.Cancel();
        await queries;

        Assert.All(states, state => Assert.Equal(ConnectionState.Connected, state));
    }
}

/// <summary>
/// DiagnosticWriter.Current is static, so the tests that set it run in a non-parallel collection
/// and reset it in finally.
/// </summary>
[CollectionDefinition(nameof(DiagnosticWriterCurrent), DisableParallelization = true)]
public class DiagnosticWriterCurrent;

[Collection(nameof(DiagnosticWriterCurrent))]
public class QueryLogTests
{
    [Fact]
    public async Task The_saved_query_log_is_the_file_clearlog_empties()
    {
        await using var rig = new CoordinatorRig();
        await using var diagnostics = new DiagnosticWriter(Path.Combine(rig.Temp.Path, "diagnostics"));
        DiagnosticWriter.Current = diagnostics;
        try
        {
            diagnostics.SetVerbose(true);
            await rig.Send("updatesettings", settings: new AppSettings { SaveQueryLog = true });
            rig.Proxy.Query(1);
            await CoordinatorRig.Until(() => rig.Log("queries.jsonl").Contains("www.example.com"));

            await rig.Send("clearlog");
            // clearlog empties the saved file itself, not only the in-memory list.
            var cleared = rig.Log("queries.jsonl");
            rig.Proxy.Query(2);
            await CoordinatorRig.Until(() => rig.Log("queries.jsonl").Length > 0);

            Assert.Equal("", cleared);
            // Lines begin with a local-time timestamp.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-"), rig.Log("queries.jsonl"));
            // Only the query made after clearing remains in the file.
            Assert.Single(File.ReadAllLines(rig.Paths.QueryLog));
        }
        finally { DiagnosticWriter.Current = null; }
    }
}

public class ServiceRuleTests
{
    [Fact]
    public async Task RotatingLog_writes_timestamped_cleaned_lines_and_keeps_max_files_copies()
    {
        using var temp = new TempFolder();
        // With a 200-byte limit and two kept copies, the files are the current log plus .1 and .2.
        var log = new RotatingLog(temp.Path, "Connection", maxBytes: 200, maxFiles: 2);

        await log.WriteAsync("Ошибка команды", new InvalidOperationException("сбой https://dns.example/dns-query"));
        for (var i = 0; i < 20; i++) await log.WriteAsync("строка " + i);

        Assert.Equal(["Connection.log", "Connection.log.1", "Connection.log.2"], Directory.GetFiles(temp.Path).Select(Path.GetFileName).Order());
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} строка 19\r?\n$", File.ReadAllLines(Path.Combine(temp.Path, "Connection.log"))[^1] + Environment.NewLine);
        // The first error line has been rotated out by the 20 writes that followed it.
        Assert.DoesNotContain(Directory.GetFiles(temp.Path).SelectMany(File.ReadAllLines), x => x.Contains("Ошибка команды"));
        var first = new RotatingLog(temp.Path, "Other");
        await first.WriteAsync("Ошибка команды", new InvalidOperationException("сбой https://dns.example/dns-query"));
        // The exception is written as its type and message, with the URL replaced by "[endpoint]".
        Assert.EndsWith("Ошибка команды: InvalidOperationException: сбой [endpoint]", File.ReadAllText(Path.Combine(temp.Path, "Other.log")).TrimEnd());
    }

    [Fact]
    public async Task The_watchdog_waits_for_a_running_parent_when_the_named_event_cannot_be_made()
    {
        // Named events are Windows-only, so here the watchdog runs without one.
        using var parent = System.Diagnostics.Process.Start("sleep", "30");
        var watchdog = Task.Run(() => DnsWatchdog.RunWatchdog(parent.Id));
        // Not returning within two seconds shows the watchdog waits while the parent runs. After
        // the kill it must return.
        var returnedWhileParentRan = await Task.WhenAny(watchdog, Task.Delay(2000)) == watchdog;
        parent.Kill();
        await watchdog.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.False(returnedWhileParentRan);
    }

    [Fact]
    public void DnsRestoration_script_carries_the_snapshots_and_the_result_frame()
    {
        AdapterDnsSnapshot[] adapters = [new("Ethernet", 4, false, true, ["192.0.2.53", "192.0.2.54"], []) { InterfaceId = "6f1c2b1e-0000-4000-8000-000000000004", Ipv6Enabled = true }];

        // writeResult appends the JSON result frame. A null managed address is written as $null.
        var script = DnsRestoration.CreateScript(adapters, "127.0.0.1", writeResult: true);
        var bare = DnsRestoration.CreateScript(adapters, null, writeResult: false);

        Assert.Contains("\"ipv4Servers\":[\"192.0.2.53\",\"192.0.2.54\"]", script);
        Assert.Contains("\"automaticV4\":false,\"automaticV6\":true", script);
        Assert.Contains("$managedDns = '127.0.0.1'", script);
        Assert.Contains("Set-DnsClientServerAddress -ResetServerAddresses", script);
        Assert.Contains("Set-DnsClientServerAddress -ServerAddresses $f.Servers", script);
        Assert.EndsWith("Write-ZentaFenJson -InputObject ([pscustomobject]@{ Success = ($restoreErrors.Count -eq 0); Error = ($restoreErrors -join '; ') })", script);
        Assert.Contains("$managedDns = $null", bare);
        Assert.EndsWith(DnsRestoration.Body, bare);
    }

    /// <summary>
    /// Fallback needs the setting on, at least three failures and at least 90 seconds. Without the
    /// setting, five failures over 300 seconds still do not fall back.
    /// </summary>
    [Theory]
    [InlineData(true, 2, 90, false)]
    [InlineData(true, 3, 89, false)]
    [InlineData(true, 3, 90, true)]
    [InlineData(false, 5, 300, false)]
    public void ShouldFallback_needs_the_setting_three_failures_and_90_seconds(bool disconnect, int failures, int seconds, bool expected)
    {
        Assert.Equal(expected, NetworkResilience.ShouldFallback(disconnect, failures, TimeSpan.FromSeconds(seconds)));
    }

    [Fact]
    public void IsTemporary_accepts_network_errors_and_only_rcodes_2_and_3()
    {
        // SERVFAIL (2) counts as temporary, and REFUSED (5) does not.
        Assert.True(NetworkResilience.IsTemporary(new TimeoutException()));
        Assert.True(NetworkResilience.IsTemporary(new System.Net.Sockets.SocketException()));
        Assert.True(NetworkResilience.IsTemporary(new DnsResponseException(2, "SERVFAIL")));
        Assert.False(NetworkResilience.IsTemporary(new DnsResponseException(5, "REFUSED")));
        Assert.False(NetworkResilience.IsTemporary(new InvalidOperationException()));
    }

    [Fact]
    public void Topology_signature_ignores_down_and_loopback_adapters_loopback_addresses_and_order()
    {
        NetworkPath eth = new("b", true, false, ["192.0.2.2", "127.0.0.1"], ["192.0.2.1"]);
        NetworkPath wifi = new("a", true, false, ["fd00::2", "192.0.2.3"], []);

        // The down adapter "c" and the loopback adapter "lo" are left out.
        var signature = NetworkTopology.Signature([eth, wifi, new("c", false, false, ["192.0.2.9"], []), new("lo", true, true, ["127.0.0.1"], [])]);

        Assert.Equal("a:192.0.2.3,fd00::2:;b:192.0.2.2:192.0.2.1", signature);
        // Reordering adapters or addresses gives the same signature.
        Assert.Equal(signature, NetworkTopology.Signature([wifi with { Addresses = ["192.0.2.3", "fd00::2"] }, eth]));
    }
}
