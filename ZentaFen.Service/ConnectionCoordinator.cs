/*
 * Moves Windows DNS onto a local dnsproxy listener on port 53 and back again. ConnectAsync
 * captures each active adapter's DNS settings as snapshots, persists them, frees port 53, starts
 * the proxy, points the adapters at loopback and checks the path with probes. DisconnectAsync,
 * RestoreOriginalAfterFailureAsync and ForceDhcpResetAsync undo this from the saved snapshots.
 * _persistent is saved through AtomicJsonStore between steps, so InitializeAsync can finish an
 * interrupted session after a crash. _gate serializes every state-changing path, and
 * _wantConnection with _intentGeneration lets a newer user command cancel an older pending one.
 * Health ticks, network changes, resume and proxy exits feed RecoverExistingAsync or a restore.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Text.RegularExpressions;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// The host calls InitializeAsync before serving commands, so persisted state is loaded and any
/// interrupted session is resolved first. MonitorHealthAsync runs alongside for the lifetime of the
/// instance. DisposeAsync sets _stopping, which makes the event handlers and health checks return
/// without acting.
/// </summary>
public sealed class ConnectionCoordinator : IAsyncDisposable
{
    /// <summary>
    /// This is the period of the PeriodicTimer in MonitorHealthAsync. Each tick runs one
    /// CheckHealthOnceAsync, and the ticks are awaited one after another, so checks never overlap.
    /// </summary>
    static readonly TimeSpan HealthCheckInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// This timeout is shared with NetworkResilience. It applies to every health-check probe.
    /// During connect and recovery probes it applies only when DisconnectOnPoorNetwork is on;
    /// otherwise those probes get one second.
    /// </summary>
    static readonly TimeSpan HealthCheckTimeout = NetworkResilience.ProbeTimeout;
    readonly ServicePaths _paths;
    readonly IAdapterManager _adapters;
    readonly IDnsProbe _probe;
    readonly IDnsProxyManager _proxy;
    /// <summary>
    /// A single-permit semaphore that is not reentrant. Code already holding it must not call
    /// another gated method. RestoreOriginalAfterFailureAsync and ForceDhcpResetAsync therefore
    /// take a gateHeld flag, and ConnectAsync calls ReleaseSharedAccessCoreAsync instead of the
    /// gated wrapper.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly AtomicJsonStore<ServicePersistentState> _store;
    readonly RotatingLog _connectionLog;
    readonly RotatingLog _recoveryLog;
    /// <summary>
    /// Holds recent proxy queries for the "logs" command. OnQuery trims it to
    /// Settings.MaxQueryEntries, and "clearlog" empties it.
    /// </summary>
    readonly ConcurrentQueue<DnsQueryEntry> _queries = new();
    readonly SleepInhibitor _sleep = new();
    /// <summary>
    /// Replaced once by InitializeAsync, then changed in place. Each meaningful change is followed
    /// by _store.SaveAsync, so the file on disk tracks the managed DNS state step by step.
    /// </summary>
    ServicePersistentState _persistent = new();
    ServiceStatus _currentStatus = new(ConnectionState.Disconnected, "Не подключено", null, null, null, 0, null);
    readonly TimeProvider _time;
    /// <summary>
    /// Set only in DisposeAsync. Once it is true, network-change, health and proxy-exit handling
    /// all return early.
    /// </summary>
    bool _stopping;
    /// <summary>
    /// The current user intent to be connected. Connect sets it, while disconnect,
    /// ForceDhcpResetAsync, cancellation of the current attempt and an access-denied health result
    /// clear it. Background recovery paths return early when it is false.
    /// </summary>
    bool _wantConnection;
    /// <summary>
    /// The address from the last user connect. Automatic retries prefer it over
    /// _persistent.LastUpstream.
    /// </summary>
    string? _requestedUpstream;
    string? _requestedConfigurationSource;
    /// <summary>
    /// Incremented by each user connect, disconnect, ForceDhcpResetAsync and access-denied
    /// fallback. ConnectAsync takes a value before waiting on _gate and quits if it changed in
    /// between. Example: a connect takes 5, a disconnect raises it to 6 while the connect waits,
    /// and the connect then returns without doing anything.
    /// </summary>
    long _intentGeneration;
    /// <summary>
    /// Counts consecutive failed health checks for NetworkResilience.ShouldFallback and the status.
    /// A healthy check or a successful recovery resets it to 0.
    /// </summary>
    int _healthFailures;
    /// <summary>
    /// Start of the current run of failed checks, set on the first failure via ??=. It is cleared
    /// when DNS is confirmed working again.
    /// </summary>
    DateTimeOffset? _poorSince;
    readonly RotatingLog _queryLog;
    /// <summary>
    /// Feeds the query log without ever blocking OnQuery. Once 2000 entries are pending, TryWrite
    /// discards the oldest one. SingleReader matches the one loop in _queryWriter.
    /// </summary>
    readonly Channel<DnsQueryEntry> _queryQueue = Channel.CreateBounded<DnsQueryEntry>(new BoundedChannelOptions(2000)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    /// <summary>
    /// Background loop that drains _queryQueue into _queryLog. It ends when DisposeAsync completes
    /// the channel writer.
    /// </summary>
    readonly Task _queryWriter;
    /// <summary>
    /// Returns null or empty when port 53 is free, or text describing its owner. That text is
    /// matched for "SharedAccess", "dnsproxy" and a "; службы:" services marker. Tests can replace
    /// it.
    /// </summary>
    readonly Func<CancellationToken, Task<string?>> _portCheck;
    /// <summary>
    /// Tries to end the process named in an owner string and reports whether it exited.
    /// ConnectAsync uses it for foreign port-53 owners.
    /// </summary>
    readonly Func<string, bool> _portOwnerTerminator;

    /// <summary>
    /// All status writes except the query counter in OnQuery go through this setter. It records a
    /// diagnostic only when State or Error changes, so refreshing latency or timestamps adds no
    /// entries.
    /// </summary>
    ServiceStatus _status
    {
        get => _currentStatus;
        set
        {
            var previous = _currentStatus;
            _currentStatus = value;
            if (previous.State != value.State || previous.Error != value.Error)
            {
                DiagnosticWriter.Current?.Record(
                    "connection",
                    "state_changed",
                    $"{previous.State} -> {value.State}: {value.StatusText}; {value.Error}",
                    value.Error == null ? "info" : "error");
            }
        }
    }

    public ServiceStatus Status => _status;

    /// <summary>
    /// Hooks left null default to the real port check, the real process terminator and the system
    /// clock.
    /// </summary>
    public ConnectionCoordinator(
        ServicePaths paths, IAdapterManager adapters, IDnsProbe probe, IDnsProxyManager proxy,
        Func<CancellationToken, Task<string?>>? portCheck = null,
        Func<string, bool>? portOwnerTerminator = null,
        TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _portCheck = portCheck ?? Port53OwnerAsync;
        _portOwnerTerminator = portOwnerTerminator ?? TryKillProcessByOwnerString;
        _paths = paths;
        _adapters = adapters;
        _probe = probe;
        _proxy = proxy;
        _store = new AtomicJsonStore<ServicePersistentState>(paths.StateFile);
        _connectionLog = new RotatingLog(paths.Logs, "Connection");
        _recoveryLog = new RotatingLog(paths.Logs, "Recovery");
        // Query log files are capped at 2,000,000 bytes, and up to 4 are kept. The persistent
        // handle keeps the file open, which is why "clearlog" truncates it with ReadWrite and
        // Delete sharing.
        _queryLog = new RotatingLog(paths.Logs, Path.GetFileName(paths.QueryLog), 2_000_000, 4, persistentHandle: true);
        // Started in the constructor, so entries queued before InitializeAsync are still written
        // in order. The loop ends when DisposeAsync completes the channel.
        _queryWriter = Task.Run(async () =>
        {
            await foreach (var entry in _queryQueue.Reader.ReadAllAsync())
                await _queryLog.WriteAsync(JsonSerializer.Serialize(entry, ClientJson.Options));
        });
        // Both handlers may be raised by the proxy manager from threads other than the one running
        // commands.
        proxy.QueryObserved += OnQuery;
        proxy.UnexpectedExit += OnProxyExit;
    }

    /// <summary>
    /// Resolves what a previous session left behind, in this order: stray dnsproxy processes,
    /// persisted state, log migration, then managed DNS recovery or stale-state cleanup, and
    /// finally dead-DNS sanitising and service restore when nothing is connected.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        // Fresh service instance has no child processes; clean up orphans from crashed sessions.
        DnsProxyManager.KillOrphanedDnsProxyProcesses();

        _persistent = await _store.LoadAsync(ct);
        _requestedConfigurationSource = _persistent.ConfigurationSource;
        // Older or partial state files may lack these collections. Normalising them to empty lets
        // later Contains, Add and indexer calls run without null checks.
        _persistent.ServicesStoppedByApp ??= [];
        _persistent.ServicesRunningBeforeStop ??= [];
        _persistent.ServiceStartValuesBeforeStop ??= [];
        Directory.CreateDirectory(_paths.Logs);
        await MigrateQueryLogAsync(ct);

        // Managed state exists if the last session believed it was connected or kept adapter
        // snapshots.
        var hasManagedState = _persistent.WasConnected || _persistent.AdapterSnapshots.Count > 0;
        if (hasManagedState)
        {
            // Confirms that Windows still uses the managed loopback DNS on those interfaces. It
            // returns false when no interfaces can be found or on any exception, and the
            // stale-state branch then applies.
            hasManagedState = await SafeManagedAdaptersUseManagedDns(ct);
        }

        if (hasManagedState)
        {
            // Managed recovery happens before ordinary hung-DNS cleanup.
            await RestoreOriginalAfterFailureAsync(ct);
            // A failed startup restore falls back to automatic DHCP DNS.
            if (_status.State == ConnectionState.RestoreFailed)
                await ForceDhcpResetAsync(ct);
        }
        else if (_persistent.WasConnected)
        {
            // Reached when the flag was set but adapters no longer point at the proxy. Only the
            // saved connection data is discarded; adapters are not touched.
            _persistent.WasConnected = false;
            _persistent.AdapterSnapshots = [];
            _persistent.LocalDnsAddress = null;
            await _store.SaveAsync(_persistent, ct);
            await _recoveryLog.WriteAsync("Удалено устаревшее состояние подключения: системный DNS уже восстановлен");
        }

        // Runs only when no session is marked connected and the proxy is down. Adapters still
        // pointing at dead loopback DNS are vetted, and services stopped for port 53 are restored.
        if (!_persistent.WasConnected && !_proxy.IsRunning)
        {
            await _adapters.SanitizeDeadDnsAsync(ct);
            await RestoreStoppedServicesAsync(ct);
        }
    }

    /// <summary>
    /// Every command error is caught here, logged with the command name, and returned as a failed
    /// response. The response carries a user message from ToUserMessage and the current status.
    /// </summary>
    public async Task<BackendResponse> HandleAsync(BackendRequest request, CancellationToken ct)
    {
        try
        {
            // This check compares the raw command text, while the switch below lowercases it. An
            // upper-case "STATUS" is therefore recorded even though it is treated as "status".
            if (request.Command is not ("logs" or "status" or "settings"))
                DiagnosticWriter.Current?.Record("command", request.Command, "Команда DNS-движка");
            switch (request.Command.ToLowerInvariant())
            {
                case "connect":
                    // An empty or whitespace address is rejected before any gate or state is
                    // touched.
                    if (string.IsNullOrWhiteSpace(request.Address)) return Fail("Введите DNS-адрес");
                    await ConnectAsync(request.Address, ct, request.ConfigurationSource);
                    return StatusResponse();
                case "disconnect":
                    await DisconnectAsync(ct);
                    return StatusResponse();
                case "logs":
                    // Returns up to 1000 entries with Id greater than SinceId, in queue order. A
                    // client can pass the largest Id it has seen to receive only newer queries.
                    return new BackendResponse { Success = true, Status = _status, Queries = _queries.Where(q => q.Id > request.SinceId).Take(1000).ToList() };
                case "settings":
                    return new BackendResponse { Success = true, Status = _status, Settings = _persistent.Settings, Address = _persistent.LastUpstream, ConfigurationSource = _persistent.ConfigurationSource };
                case "updatesettings":
                    if (request.Settings == null) return Fail("Настройки не переданы");
                    await UpdateSettingsAsync(request.Settings, ct);
                    return StatusResponse();
                case "restoredns":
                    // Any exception from the disconnect, including cancellation, is swallowed here
                    // and escalated to a DHCP reset. The reset's own failure is caught by the
                    // outer handler.
                    var restoreFailed = false;
                    try { await DisconnectAsync(ct); } catch { restoreFailed = true; }
                    if (restoreFailed) await ForceDhcpResetAsync(ct);
                    return StatusResponse();
                case "heal_dns":
                    // Watchdog escalation: only acts while dnsproxy is not running.
                    // Re-vets adapters against dead loopback DNS.
                    if (!_proxy.IsRunning) await _adapters.SanitizeDeadDnsAsync(ct);
                    return StatusResponse();
                case "releaseport":
                    return await ReleaseSharedAccessAsync(ct);
                case "clearlog":
                    // Empties the in-memory list before the file, so a "logs" request made
                    // meanwhile cannot return cleared entries.
                    while (_queries.TryDequeue(out _)) { }
                    // The query log may hold the file open, so it is emptied with sharing that allows that.
                    if (File.Exists(_paths.QueryLog)) new FileStream(_paths.QueryLog, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete).Dispose();
                    return StatusResponse();
                case "status":
                    return StatusResponse();
                default:
                    return Fail("Неизвестная команда службы");
            }
        }
        catch (Exception ex)
        {
            await _connectionLog.WriteAsync("Ошибка команды " + request.Command, ex);
            return new BackendResponse { Success = false, Error = ToUserMessage(ex), Status = _status };
        }
    }

    /// <summary>
    /// Success is false only for Error and RestoreFailed. Transitional states such as Checking or
    /// Disconnecting count as success.
    /// </summary>
    BackendResponse StatusResponse() => new()
    {
        Success = _status.State is not (ConnectionState.Error or ConnectionState.RestoreFailed),
        Error = _status.Error,
        Status = _status,
        Settings = _persistent.Settings,
        Address = _persistent.LastUpstream,
        ConfigurationSource = _persistent.ConfigurationSource
    };

    /// <summary>
    /// A user call (recovering false) starts a new intent: it bumps the generation and records
    /// address and source. A recovering call reuses the current generation and changes no intent,
    /// so it is dropped if the user disconnected or the intent is no longer wanted.
    /// </summary>
    public async Task ConnectAsync(string address, CancellationToken ct, string? configurationSource = null, bool recovering = false)
    {
        long generation;
        if (recovering)
        {
            generation = Interlocked.Read(ref _intentGeneration);
        }
        else
        {
            generation = Interlocked.Increment(ref _intentGeneration);
            _requestedUpstream = address;
            // Only "account" and "manual" are remembered as the configuration source; any other
            // value leaves the previous one in place.
            if (configurationSource is "account" or "manual")
                _requestedConfigurationSource = configurationSource;
            _wantConnection = true;
        }

        // An explicit argument wins; otherwise the last remembered source is saved on success.
        var snapshotSource = configurationSource ?? _requestedConfigurationSource;
        DiagnosticWriter.Current?.Record("connection", "gate_wait", "Ожидание координатора");
        await _gate.WaitAsync(ct);
        // Set just before adapters are changed, so the catch block restores DNS even when a
        // failure happens partway through assignment.
        var dnsAssigned = false;
        try
        {
            // The intent was superseded while waiting on the gate, for example by a disconnect or
            // a newer connect. The method returns without changing anything.
            if (generation != Interlocked.Read(ref _intentGeneration) || !_wantConnection)
                return;
            DiagnosticWriter.Current?.BeginAttempt();

            // Already connected to the same upstream: only persist the configuration source.
            if (_status.State == ConnectionState.Connected &&
                string.Equals(_persistent.LastUpstream, address, StringComparison.Ordinal))
            {
                if (snapshotSource is "account" or "manual")
                    _persistent.ConfigurationSource = snapshotSource;
                await _store.SaveAsync(_persistent, ct);
                return;
            }

            // Snapshots from an earlier connection are restored first. Otherwise the capture below
            // would record the loopback proxy address as the adapters' "original" DNS.
            if (_persistent.AdapterSnapshots.Count > 0)
            {
                await RestoreSavedDnsAsync(ct);
                await _proxy.StopAsync();

                _persistent.AdapterSnapshots = [];
                _persistent.LocalDnsAddress = null;
                _persistent.WasConnected = false;
                await _store.SaveAsync(_persistent, ct);
            }
            SetStatus(ConnectionState.Checking, "Проверка DNS");

            // A detected VPN aborts before any DNS change; the catch block still runs its cleanup.
            var activeVpn = await _adapters.FindActiveVpnAsync(ct);
            if (!string.IsNullOrWhiteSpace(activeVpn))
            {
                await _connectionLog.WriteAsync("Обнаружен активный VPN: " + activeVpn);
                throw new InvalidOperationException($"Отключите VPN ({activeVpn}): сторонний VPN перехватывает трафик и блокирует работу ZentaFen DNS");
            }

            // Invalid addresses throw here. A FormatException's message reaches the user unchanged
            // through ToUserMessage.
            var upstream = UpstreamParser.Parse(address);
            await _connectionLog.WriteAsync("Проверка upstream " + upstream.MaskedDisplay);
            var activeAdapters = await _adapters.CaptureActiveAsync(ct);
            // With no active adapters, connect fails only when DisconnectOnPoorNetwork is on.
            // Otherwise it continues without adapters and ends in a degraded "no network" status.
            if (activeAdapters.Count == 0 && _persistent.Settings.DisconnectOnPoorNetwork)
                throw new InvalidOperationException("Нет активного сетевого подключения");
            var cleanedAdapters = activeAdapters.Select(x => x.WithoutLoopbackDns()).ToList();
            if (activeAdapters.Zip(cleanedAdapters)
                    .Any(pair => !pair.First.Ipv4Servers.SequenceEqual(pair.Second.Ipv4Servers) ||
                                 !pair.First.Ipv6Servers.SequenceEqual(pair.Second.Ipv6Servers)))
            {
                // The cleaned snapshot is saved before restoring, so a crash here leaves a
                // restorable state that contains no loopback addresses.
                _persistent.AdapterSnapshots = cleanedAdapters;
                _persistent.LocalDnsAddress = null;
                await _store.SaveAsync(_persistent, ct);
                await RestoreSavedDnsAsync(ct);
                await _proxy.StopAsync();
                _persistent.AdapterSnapshots = [];
                _persistent.WasConnected = false;
                await _store.SaveAsync(_persistent, ct);
                activeAdapters = await _adapters.CaptureActiveAsync(ct);
                // After the cleanup restore, an empty capture fails regardless of the
                // DisconnectOnPoorNetwork setting.
                if (activeAdapters.Count == 0)
                    throw new InvalidOperationException("Нет активного сетевого подключения");
            }
            // Stripped again because the fresh capture may still report loopback entries.
            activeAdapters = [.. activeAdapters.Select(x => x.WithoutLoopbackDns())];
            // With DisconnectOnPoorNetwork on, the adapter manager picks the listen address;
            // otherwise the proxy listens on 127.0.0.1.
            var localDns = _persistent.Settings.DisconnectOnPoorNetwork
                ? await _adapters.GetListenAddressAsync(ct)
                : "127.0.0.1";
            // If any adapter needs IPv6 DNS, the proxy also listens on ::1 and those adapters get
            // ::1 as their IPv6 server.
            var requiresIpv6 = activeAdapters.Any(x => x.RequiresIpv6Dns);
            foreach (var adapter in activeAdapters)
                DiagnosticWriter.Current?.Record("network", "dns_assignment_expected",
                    $"adapter={adapter.InterfaceAlias}; ipv6_enabled={adapter.RequiresIpv6Dns}; ipv4_dns={localDns}; ipv6_dns={(adapter.RequiresIpv6Dns ? "::1" : "unchanged")}; " +
                    $"original_v4_mode={(adapter.EffectiveAutomaticV4 ? "automatic" : "manual")}; original_v6_mode={(adapter.EffectiveAutomaticV6 ? "automatic" : "manual")}");
            SetStatus(ConnectionState.StartingProxy, "Запуск локального прокси", upstream);
            // Port 53 is cleared in three ways. A SharedAccess owner has its services stopped
            // through ReleaseSharedAccessCoreAsync. Other Windows services cause a refusal. Any
            // other process is terminated, then the port is polled.
            var occupiedBy = await _portCheck(ct);
            if (!string.IsNullOrWhiteSpace(occupiedBy))
            {
                if (occupiedBy.Contains("SharedAccess", StringComparison.OrdinalIgnoreCase))
                {
                    await _connectionLog.WriteAsync("Порт 53 занят службой общего доступа Windows; освобождаем автоматически...");
                    var release = await ReleaseSharedAccessCoreAsync(ct, occupiedBy);
                    if (!release.Success) throw new InvalidOperationException(release.Error ?? "Не удалось освободить порт 53 от SharedAccess");
                    // The owner is checked again after the services stop. A different process may
                    // still hold the port and is handled by the block below.
                    occupiedBy = await _portCheck(ct);
                }
                else if (occupiedBy.Contains("; службы:", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Порт 53 занят службой Windows; системные службы автоматически не завершаются: {occupiedBy}");
                }

                if (!string.IsNullOrWhiteSpace(occupiedBy))
                {
                    await _connectionLog.WriteAsync(
                        $"{(IsDnsProxyOwner(occupiedBy) ? "Обнаружен оставшийся процесс dnsproxy (" : "Порт 53 занят сторонним процессом (")}{occupiedBy}), завершаем его автоматически...");
                    if (!_portOwnerTerminator(occupiedBy))
                        throw new InvalidOperationException($"Не удалось автоматически завершить процесс, занявший порт 53: {occupiedBy}");

                    // Polls up to 15 times at 100 ms, about 1.5 seconds, for the socket to be
                    // released after the process exits.
                    for (var portReleaseAttempt = 0; portReleaseAttempt < 15; portReleaseAttempt++)
                    {
                        occupiedBy = await _portCheck(ct);
                        if (string.IsNullOrWhiteSpace(occupiedBy)) break;
                        await Task.Delay(100, ct);
                    }

                    if (string.IsNullOrWhiteSpace(occupiedBy))
                        await _connectionLog.WriteAsync("Порт 53 освобождён автоматически");
                    else
                        throw new InvalidOperationException($"Процесс завершён, но порт 53 всё ещё занят: {occupiedBy}");
                }
            }

            // Final guard in case an owner string survives all the handling branches above.
            if (!string.IsNullOrWhiteSpace(occupiedBy)) throw new InvalidOperationException($"Порт 53 уже занят: {occupiedBy}");
            // Bootstrap servers come from the adapters' own non-loopback DNS, so the proxy can
            // resolve the upstream host before Windows points at it.
            await _proxy.StartAsync(upstream, localDns, GetBootstrapServers(activeAdapters), ct,
                unlimitedDnsRequestTimeout: _persistent.Settings.DisconnectOnPoorNetwork,
                listenForIpv6: requiresIpv6);
            long? listenerProbeMs = null;
            // The proxy can exit right after starting, for example when its listener fails. This
            // stops the attempt before any adapter is changed.
            if (!_proxy.IsRunning)
                throw new InvalidOperationException("Локальный DNS-прокси остановился во время подключения");

            if (snapshotSource is "account" or "manual")
                _persistent.ConfigurationSource = snapshotSource;
            // Snapshots and listen address are persisted with WasConnected still false, before
            // adapters change. If the process dies during assignment, InitializeAsync finds the
            // snapshots and restores them.
            _persistent.LastUpstream = upstream.Original;
            _persistent.LastProtocol = upstream.Protocol;
            _persistent.LocalDnsAddress = localDns;
            _persistent.AdapterSnapshots = activeAdapters;
            _persistent.WasConnected = false;
            await _store.SaveAsync(_persistent, ct);
            SetStatus(ConnectionState.Connecting, "Подключение", upstream);
            // With no active adapters, no assignment or probing happens; listenerProbeMs stays
            // null and the status ends degraded.
            if (activeAdapters.Count > 0)
            {
                dnsAssigned = true;
                await _adapters.AssignLocalAndFlushAsync(activeAdapters, localDns, ct);
                // Reads back each adapter's DNS and requires localDns for IPv4 and ::1 for
                // IPv6-enabled adapters; a mismatch aborts the connect.
                var verification = await _adapters.VerifyManagedDnsAsync(activeAdapters, localDns, "::1", ct);
                if (!verification.Success) throw new InvalidOperationException(verification.Error ?? "DNS-настройки не подтверждены");
                DiagnosticWriter.Current?.Record("network", "dns_assignment_verified",
                    $"adapters={activeAdapters.Count}; ipv6_adapters={activeAdapters.Count(x => x.RequiresIpv6Dns)}; " +
                    $"expected_ipv4={localDns}; expected_ipv6=::1");
                var listenerProbeTimeout = _persistent.Settings.DisconnectOnPoorNetwork
                    ? HealthCheckTimeout
                    : TimeSpan.FromSeconds(1);
                // The listener probes and the system-resolver probe run concurrently. When
                // DisconnectOnPoorNetwork is off, a temporary failure yields null instead of
                // aborting. When it is on, the exception propagates and the connect fails.
                var listenerProbe = ProbeListenersAsync(localDns, requiresIpv6, ct);
                var systemResolverProbe = ProbeDuringConnectionAsync(() => _probe.TestSystemResolverAsync(ct, listenerProbeTimeout));
                await Task.WhenAll(listenerProbe, systemResolverProbe);
                var listenerProbeLatency = await listenerProbe;
                var systemResolverLatency = await systemResolverProbe;
                // The slower path is reported, and a null from either side gives null. Example:
                // listener 12 ms and system resolver 40 ms give 40; listener 12 ms with a resolver
                // timeout gives null.
                listenerProbeMs = listenerProbeLatency is { } firstLatency && systemResolverLatency is { } secondLatency
                    ? Math.Max(firstLatency, secondLatency)
                    : null;
            }
            // Checked again because the proxy may have stopped during assignment and probing.
            if (!_proxy.IsRunning) throw new InvalidOperationException("Локальный DNS-прокси остановился во время подключения");
            // Only now is the session marked connected. Health checks and the proxy-exit handler
            // act only on a session marked this way.
            _persistent.WasConnected = true;
            await _store.SaveAsync(_persistent, ct);
            // Sleep blocking, browser DoH policies, the DoH block and cache flushes are applied
            // only after the connection is confirmed.
            ApplySleepSetting();
            BrowserDohPolicyManager.ApplyPolicies();
            ConnectionFlusher.EnableDoHBlock();
            ConnectionFlusher.FlushDnsAndCaches();
            // A transparent recovery must not interrupt active downloads/streams.
            if (!recovering)
            {
                ConnectionFlusher.NotifyBrowsersNetworkChanged();
                ConnectionFlusher.ResetStaleBrowserSockets();
            }
            var now = _time.GetUtcNow();
            // QueryCount carries over from the previous status, so the counter is not reset by
            // reconnecting.
            _status = new ServiceStatus(ConnectionState.Connected, "DNS ZentaFen работает", upstream.MaskedDisplay, upstream.Protocol, listenerProbeMs, _status.QueryCount, now)
            {
                Health = DnsHealthState.Healthy,
                LastHealthCheck = now,
                LastHealthSuccess = now
            };
            await _connectionLog.WriteAsync("Подключение успешно: " + upstream.MaskedDisplay);
            // No probe answer was received, so no success time is claimed. SetDegraded keeps the
            // state Connected, and the health monitor will count failures.
            if (listenerProbeMs == null)
            {
                _status = _status with { LastHealthSuccess = null, LastSuccess = null };
                SetDegraded(activeAdapters.Count == 0
                    ? "Нет сети — ожидаем восстановления"
                    : "Контрольный ответ пока не получен",
                    DnsHealthState.Degraded);
            }
            else
            {
                _poorSince = null;
                _healthFailures = 0;
            }
            // Starts the external watchdog with this process id; clean disconnect paths signal it
            // not to self-heal.
            DnsWatchdog.Start(Environment.ProcessId);
        }
        catch (Exception ex)
        {
            // Policies and the DoH block are removed on every failure, including failures that
            // happen before they were applied.
            BrowserDohPolicyManager.RemovePolicies();
            ConnectionFlusher.EnsureLegacyDoHBlockRemovedInBackground();
            // Only cancellation of the current intent drops the wish to connect. A newer connect
            // that is already queued keeps its intent.
            if (ex is OperationCanceledException && generation == Interlocked.Read(ref _intentGeneration))
                _wantConnection = false;
            DiagnosticWriter.Current?.Incident(ex is OperationCanceledException ? "connect_cancelled" : "connect_failed", ex.ToString());
            // Cleanup uses its own 30-second budget because ct may already be cancelled.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                // DNS is restored only when adapters may have been changed or snapshots remain;
                // otherwise just the proxy is stopped.
                if (dnsAssigned || _persistent.AdapterSnapshots.Count > 0)
                    await RestoreSavedDnsAsync(cleanup.Token);
                await _proxy.StopAsync();
                _sleep.Disable();
                _persistent.WasConnected = false;
                _persistent.LocalDnsAddress = null;
                _persistent.AdapterSnapshots = [];
                await RestoreStoppedServicesAsync(cleanup.Token);
                await _store.SaveAsync(_persistent, cleanup.Token);
                // Cancellation ends as Disconnected with no error text; any other failure ends as
                // Error with a user message.
                _status = new ServiceStatus(ex is OperationCanceledException ? ConnectionState.Disconnected : ConnectionState.Error,
                    ex is OperationCanceledException ? "Подключение отменено" : "Ошибка подключения", null, null, null, 0, null,
                    ex is OperationCanceledException ? null : ToUserMessage(ex));
                DnsWatchdog.SignalCleanDisconnect();
                DiagnosticWriter.Current?.Outcome("Исходный DNS восстановлен после отмены/ошибки");
            }
            catch (Exception cleanupEx)
            {
                // DNS could not be put back. RestoreFailed makes StatusResponse report failure; at
                // startup InitializeAsync escalates this state to a DHCP reset.
                _status = new ServiceStatus(ConnectionState.RestoreFailed, "Не удалось восстановить DNS", null, null, null, 0, null, ToUserMessage(cleanupEx));
                DiagnosticWriter.Current?.Incident("restore_failed", cleanupEx.ToString());
            }
            await _connectionLog.WriteAsync("Подключение не завершено", ex);
            // The original failure is rethrown; HandleAsync turns it into a failed response.
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Loopback entries are stripped and saved before restoring, so a persisted snapshot can never
    /// point adapters back at the proxy. LocalDnsAddress tells the adapter manager which managed
    /// address to replace.
    /// </summary>
    async Task RestoreSavedDnsAsync(CancellationToken ct)
    {
        _persistent.AdapterSnapshots = [.. _persistent.AdapterSnapshots.Select(x => x.WithoutLoopbackDns())];
        await _store.SaveAsync(_persistent, ct);
        await _adapters.RestoreAndVerifyAsync(_persistent.AdapterSnapshots, _persistent.LocalDnsAddress, ct);
    }

    /// <summary>
    /// The generation is bumped and intent cleared before waiting on the gate, so any connect
    /// queued behind this call returns without acting.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct)
    {
        Interlocked.Increment(ref _intentGeneration);
        _wantConnection = false;
        await _gate.WaitAsync(ct);
        // Kept so a failed disconnect can still show the upstream, latency and counters the user
        // saw before.
        var previousStatus = _status;
        try
        {
            SetStatus(ConnectionState.Disconnecting, "Отключение");
            _sleep.Disable();
            // WasConnected is saved as false before any restore work, so health checks and the
            // proxy-exit handler stop trying to recover. WasConnectedBeforeSleep is cleared so a
            // later resume does not reconnect.
            _persistent.WasConnected = false;
            _persistent.WasConnectedBeforeSleep = false;
            await _store.SaveAsync(_persistent, ct);
            if (_persistent.AdapterSnapshots.Count > 0)
            {
                SetStatus(ConnectionState.RestoringDns, "Восстановление системного DNS");
                await RestoreSavedDnsAsync(ct);
            }
            // The proxy is stopped after adapters are restored, so DNS never points at a stopped
            // listener.
            await _proxy.StopAsync();
            _persistent.AdapterSnapshots = [];
            _persistent.LocalDnsAddress = null;
            // Services stopped to free port 53 are brought back before the final save, which also
            // persists the cleared snapshots.
            await RestoreStoppedServicesAsync(ct);
            await _store.SaveAsync(_persistent, ct);
            await _adapters.FlushCacheAsync(ct);
            BrowserDohPolicyManager.RemovePolicies();
            ConnectionFlusher.EnsureLegacyDoHBlockRemovedInBackground();
            ConnectionFlusher.FlushDnsAndCaches();
            ConnectionFlusher.NotifyBrowsersNetworkChanged();
            _status = new ServiceStatus(ConnectionState.Disconnected, "Не подключено", null, null, null, 0, null);
            DnsWatchdog.SignalCleanDisconnect();   // normal disconnect: watchdog must NOT self-heal
            await _connectionLog.WriteAsync("Исходный DNS восстановлен");
        }
        catch (Exception ex)
        {
            // On failure, WasConnected mirrors whether the proxy still runs and is saved without a
            // token, so a cancelled ct cannot skip recording it.
            _persistent.WasConnected = _proxy.IsRunning;
            await _store.SaveAsync(_persistent, CancellationToken.None);
            _status = new ServiceStatus(ConnectionState.RestoreFailed, "Не удалось остановить DNS", previousStatus.MaskedUpstream, previousStatus.Protocol, previousStatus.LatencyMs, previousStatus.QueryCount, previousStatus.LastSuccess, ToUserMessage(ex));
            await _connectionLog.WriteAsync("Ошибка отключения", ex);
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Records whether the machine sleeps while connected; OnResumeAsync reads this flag.
    /// </summary>
    public async Task OnSuspendAsync(CancellationToken ct)
    {
        await _recoveryLog.WriteAsync("Компьютер переходит в режим сна");
        _persistent.WasConnectedBeforeSleep = _persistent.WasConnected;
        await _store.SaveAsync(_persistent, ct);
        // System DNS is deliberately not restored here; OnResumeAsync reapplies the
        // connection once the adapter is back.
        await _recoveryLog.WriteAsync("Состояние подключения сохранено");
    }

    /// <summary>
    /// Recovers only when RestoreAfterSleep is on and the machine slept connected. Attempts run
    /// after delays of 1, 2, 4 and 8 seconds, about 15 seconds in total. Once all four fail, the
    /// original DNS is restored.
    /// </summary>
    public async Task OnResumeAsync(CancellationToken ct)
    {
        await _recoveryLog.WriteAsync("Компьютер вышел из режима сна");
        if (!_persistent.Settings.RestoreAfterSleep || !_persistent.WasConnectedBeforeSleep) return;
        SetStatus(ConnectionState.RecoveringAfterSleep, "Восстановление подключения после сна");
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            await _recoveryLog.WriteAsync("Ожидание сетевого адаптера, попытка " + attempt);
            await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), ct);
            // A disconnect during the wait ends the resume handling without restoring anything
            // further.
            if (!_wantConnection) return;
            // notify true lets the final status carry a restore-succeeded notification.
            if (await RecoverExistingAsync(notify: true, ct)) return;
        }
        await RestoreOriginalAfterFailureAsync(ct);
    }

    /// <summary>
    /// Ignored after disposal or without intent. A connected session is reasserted or restored, and
    /// an unconnected but wanted one is retried as a recovering connect.
    /// </summary>
    public async Task OnNetworkChangedAsync(CancellationToken ct)
    {
        if (_stopping || !_wantConnection) return;
        if (_persistent.WasConnected)
        {
            // With no network and fallback on poor network disabled, the session stays in place as
            // degraded instead of switching DNS.
            if (!NetworkInterface.GetIsNetworkAvailable() && !_persistent.Settings.DisconnectOnPoorNetwork)
            {
                SetDegraded("Нет сети — ожидаем восстановления");
                return;
            }
            // Reconnecting is not Connected, so CheckHealthOnceAsync skips its checks while this
            // recovery runs.
            _status = _status with { State = ConnectionState.Reconnecting, StatusText = "Сеть изменилась. Проверяем подключение" };
            if (!await RecoverExistingAsync(notify: false, ct))
            {
                DiagnosticWriter.Current?.Incident("network_changed", "Не удалось восстановить подключение после смены сети");
                // RestoreOriginal mutates the same connection state as CONNECT/DISCONNECT;
                // serialize it with those commands and double-check intent after acquiring.
                await _gate.WaitAsync(ct);
                try
                {
                    // Intent is checked again inside the gate because a disconnect may have
                    // finished while this call waited.
                    if (_wantConnection) await RestoreOriginalAfterFailureAsync(ct, gateHeld: true);
                }
                finally { _gate.Release(); }
            }
        }
        else if (NetworkInterface.GetIsNetworkAvailable() && !string.IsNullOrWhiteSpace(_requestedUpstream ?? _persistent.LastUpstream))
        {
            // Errors from this retry propagate to the caller of OnNetworkChangedAsync.
            await ConnectAsync(_requestedUpstream ?? _persistent.LastUpstream!, ct, recovering: true);
        }
    }

    /// <summary>
    /// Runs until ct is cancelled; that cancellation ends the loop quietly, while other exceptions
    /// from a check propagate and stop monitoring.
    /// </summary>
    public async Task MonitorHealthAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(HealthCheckInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                await CheckHealthOnceAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// One health cycle. Without a live session, it retries connecting from Error or SystemDns.
    /// With a Connected session, it probes and then resets counters, falls back on access denied,
    /// attempts recovery, or lets NetworkResilience decide on fallback.
    /// </summary>
    public async Task CheckHealthOnceAsync(CancellationToken ct)
    {
        if (_stopping || !_wantConnection) return;

        if (!_persistent.WasConnected)
        {
            // Retry the last upstream only after Windows actually reports a live network.
            if (_status.State is ConnectionState.Error or ConnectionState.SystemDns &&
                NetworkInterface.GetIsNetworkAvailable())
            {
                // Retry failures other than cancellation of ct are logged and retried on the next
                // tick.
                try { await ConnectAsync(_requestedUpstream ?? _persistent.LastUpstream!, ct, recovering: true); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { await _recoveryLog.WriteAsync("Повтор подключения не выполнен", ex); }
            }
            return;
        }
        // Transitional states such as Checking or Reconnecting are skipped, so health checks never
        // run during a connect or recovery.
        if (_status.State != ConnectionState.Connected) return;

        // The generation is captured before the slow probes; if intent changed meanwhile, the
        // result is discarded.
        var generation = Interlocked.Read(ref _intentGeneration);
        var result = await CheckDnsHealthAsync(ct);
        if (!_wantConnection || generation != Interlocked.Read(ref _intentGeneration)) return;

        if (result.Health == DnsHealthState.Healthy)
        {
            _healthFailures = 0;
            _poorSince = null;
            SetHealthyStatus(result.Latency);
            return;
        }

        if (result.Health == DnsHealthState.AccessDenied)
        {
            // Never keep Windows pointed at an active DNS server that refuses this machine.
            Interlocked.Increment(ref _intentGeneration);
            _wantConnection = false;
            await _connectionLog.WriteAsync($"Отказ доступа DNS ({result.Error}); восстанавливаем обычный DNS сети");
            await RestoreOriginalAfterFailureAsync(ct);
            // Applied after the restore, overriding the restore's status text while keeping its
            // state.
            _status = _status with { Error = result.Error, Health = DnsHealthState.AccessDenied, StatusText = "Доступ DNS отклонён — включён обычный DNS сети" };
            return;
        }

        _healthFailures++;
        _poorSince ??= _time.GetUtcNow();
        SetDegraded(result.Error!, result.Health);
        await _recoveryLog.WriteAsync($"Слабое соединение: проверка {_healthFailures}, {result.Error}");

        // Adapter DNS drifted or the pipe is gone: reassert the managed configuration,
        // and fall back to the network's DNS if the proxy could not be brought back.
        if (result.Health is DnsHealthState.AdapterDnsMismatch or DnsHealthState.LocalProxyUnavailable)
        {
            if (await RecoverExistingAsync(notify: false, ct))
            {
                _healthFailures = 0;
                _poorSince = null;
                return;
            }
            else if (!_proxy.IsRunning)
            {
                await RestoreOriginalAfterFailureAsync(ct);
                return;
            }
        }

        // Measures from the later of the last successful query and the start of the failure
        // streak. Example: LastSuccess two minutes before the streak began gives _poorSince. A
        // null LastSuccess makes the comparison false, so _poorSince is used.
        var last = _status.LastSuccess > _poorSince ? _status.LastSuccess : _poorSince;
        if (NetworkResilience.ShouldFallback(
            _persistent.Settings.DisconnectOnPoorNetwork,
            _healthFailures,
            _time.GetUtcNow() - last!.Value))
        {
            await RestoreOriginalAfterFailureAsync(ct);
        }
    }

    /// <summary>
    /// Keeps the state Connected while marking health as not healthy, clears latency and copies the
    /// current failure count into the status.
    /// </summary>
    void SetDegraded(string error, DnsHealthState health = DnsHealthState.Degraded)
    {
        _status = _status with
        {
            State = ConnectionState.Connected,
            StatusText = "Слабое соединение — ожидаем восстановления DNS",
            Health = health,
            Error = error,
            LatencyMs = null,
            LastHealthCheck = _time.GetUtcNow(),
            ConsecutiveHealthFailures = _healthFailures
        };
    }

    /// <summary>
    /// A temporary error becomes null only while DisconnectOnPoorNetwork is off. Other errors, and
    /// any error with the setting on, propagate and fail the connect or recovery.
    /// </summary>
    async Task<long?> ProbeDuringConnectionAsync(Func<Task<long>> probe)
    {
        try { return await probe(); }
        catch (Exception ex) when (!_persistent.Settings.DisconnectOnPoorNetwork && NetworkResilience.IsTemporary(ex))
        {
            // It may be a slow first lookup exceeding the short probe timeout, not a broken
            // upstream. Keep the verified connection while the actual query can still wait
            // for the server.
            await _recoveryLog.WriteAsync("Ответ DNS задерживается; подключение сохраняется", ex);
            return null;
        }
    }

    /// <summary>
    /// Probes the IPv4 listener and, when needed, ::1. It returns the largest latency only if all
    /// probes answered, else null. Example: 15 ms and 30 ms give 30; 15 ms and null give null.
    /// </summary>
    async Task<long?> ProbeListenersAsync(string address, bool ipv6, CancellationToken ct)
    {
        var probeTimeout = _persistent.Settings.DisconnectOnPoorNetwork
            ? HealthCheckTimeout
            : TimeSpan.FromSeconds(1);
        var probes = new List<Task<long?>>
        {
            ProbeDuringConnectionAsync(() => _probe.TestHealthAsync(address, ct, probeTimeout))
        };
        if (ipv6)
            probes.Add(ProbeDuringConnectionAsync(() => _probe.TestHealthAsync("::1", ct, probeTimeout)));
        var results = await Task.WhenAll(probes);
        return results.All(x => x.HasValue) ? results.Max() : null;
    }

    /// <summary>
    /// Checks run from cheapest to costliest and the first failure is returned: proxy running,
    /// snapshots present, IPv6 listener, OS network availability, adapter DNS read-back, proxy
    /// query, then a full system-resolver query.
    /// </summary>
    async Task<(DnsHealthState Health, string? Error, long? Latency)> CheckDnsHealthAsync(CancellationToken ct)
    {
        // Falls back to the proxy's listen address when none was persisted.
        var localDns = _persistent.LocalDnsAddress ?? _proxy.ListenAddress;
        if (!_proxy.IsRunning) return (DnsHealthState.LocalProxyUnavailable, "Локальный DNS-прокси не запущен", null);
        if (_persistent.AdapterSnapshots.Count == 0)
            return (DnsHealthState.AdapterDnsMismatch, "Нет сохранённых DNS-настроек адаптеров", null);
        if (_persistent.AdapterSnapshots.Any(x => x.RequiresIpv6Dns) && !_proxy.ListensOnIpv6)
            return (DnsHealthState.LocalProxyUnavailable, "Локальный DNS-прокси не слушает IPv6", null);
        if (!NetworkInterface.GetIsNetworkAvailable())
            return (DnsHealthState.ServerUnavailable, "Windows не видит активное сетевое подключение", null);

        try
        {
            var verification = await _adapters.VerifyManagedDnsAsync(
                _persistent.AdapterSnapshots, localDns, "::1", ct);
            if (!verification.Success)
                return (DnsHealthState.AdapterDnsMismatch, verification.Error, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Read-back errors other than cancellation count as DNS drift, which leads the caller
            // to try recovery.
            return (DnsHealthState.AdapterDnsMismatch, "Не удалось проверить DNS Windows: " + DiagnosticPrivacy.Clean(ex.Message), null);
        }

        long latency;
        try
        {
            latency = await _probe.TestHealthAsync(localDns, ct, HealthCheckTimeout);
            if (_persistent.AdapterSnapshots.Any(x => x.RequiresIpv6Dns))
                latency = Math.Max(latency, await _probe.TestHealthAsync("::1", ct, HealthCheckTimeout));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (DnsResponseException ex) when (ex.ResponseCode == 5)
        {
            return (DnsHealthState.AccessDenied, ex.Message, null);
        }
        catch (Exception ex)
        {
            return (DnsHealthState.ServerUnavailable, "Контрольный запрос к серверу ZentaFen не прошёл: " + DiagnosticPrivacy.Clean(ex.Message), null);
        }

        try
        {
            latency = Math.Max(latency, await _probe.TestSystemResolverAsync(ct, HealthCheckTimeout));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The proxy answered but Windows' own resolver did not. The proxy latency is still
            // returned with this state.
            return (DnsHealthState.SystemResolverUnavailable,
                "Прокси отвечает, но системный DNS Windows не подтвердил ответ: " + DiagnosticPrivacy.Clean(ex.Message),
                latency);
        }
        DiagnosticWriter.Current?.Record("health", "path_ok",
            $"latency_ms={latency}; ipv6={_persistent.AdapterSnapshots.Any(x => x.RequiresIpv6Dns)}");
        return (DnsHealthState.Healthy, null, latency);
    }

    /// <summary>
    /// Clears the error and failure count and stamps both health times with the same instant.
    /// </summary>
    void SetHealthyStatus(long? latency)
    {
        var now = _time.GetUtcNow();
        _status = _status with
        {
            State = ConnectionState.Connected,
            StatusText = "DNS ZentaFen работает",
            Health = DnsHealthState.Healthy,
            LastHealthCheck = now,
            LastHealthSuccess = now,
            ConsecutiveHealthFailures = 0,
            LatencyMs = latency,
            Error = null
        };
    }

    /// <summary>
    /// Returns true when the caller should treat the lack of network as handled, keeping the proxy
    /// and managed DNS in a degraded state. It returns false when fallback is enabled, intent is
    /// gone or the proxy is down.
    /// </summary>
    bool KeepWaitingForNetwork()
    {
        if (_persistent.Settings.DisconnectOnPoorNetwork || !(_wantConnection && _proxy.IsRunning)) return false;
        SetDegraded("Нет сети — ожидаем восстановления");
        return true;
    }

    /// <summary>
    /// Reasserts a session already marked connected without changing the saved originals. It merges
    /// live adapters into the snapshots, restarts the proxy if its address or IPv6 listener no
    /// longer fit, reassigns and verifies DNS, probes, then marks Connected. It returns true on
    /// success or on degraded waiting.
    /// </summary>
    async Task<bool> RecoverExistingAsync(bool notify, CancellationToken ct, bool restartProxy = false)
    {
        if (string.IsNullOrWhiteSpace(_persistent.LastUpstream)) return false;
        await _gate.WaitAsync(ct);
        try
        {
            // Checked inside the gate because a disconnect may have run while this call waited.
            if (!_persistent.WasConnected || !_wantConnection) return false;
            if (!NetworkInterface.GetIsNetworkAvailable())
                return KeepWaitingForNetwork();
            var upstream = UpstreamParser.Parse(_persistent.LastUpstream!);
            var latest = await _adapters.CaptureActiveAsync(ct);
            if (latest.Count == 0)
                return KeepWaitingForNetwork();
            // A VPN can correctly change a DHCP adapter's addresses while its family remains
            // automatic. Save only newly created addresses and keep the exact pre-connect
            // mode/static list that must be restored at disconnect.
            var snapshots = _persistent.AdapterSnapshots.ToList();
            var refreshed = new List<AdapterDnsSnapshot>();
            foreach (var live in latest)
            {
                // Matches by InterfaceId, ignoring case. A snapshot without an ID is matched by
                // interface index instead.
                var previous = snapshots.FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(live.InterfaceId) &&
                    string.Equals(x.InterfaceId, live.InterfaceId, StringComparison.OrdinalIgnoreCase))
                    ?? snapshots.FirstOrDefault(x =>
                        string.IsNullOrWhiteSpace(x.InterfaceId) &&
                        x.InterfaceIndex == live.InterfaceIndex);
                AdapterDnsSnapshot effective;
                if (previous is null)
                {
                    // An adapter absent from the snapshot gets its current, loopback-free
                    // configuration recorded as its original.
                    effective = live.WithoutLoopbackDns();
                }
                else
                {
                    // A changed IPv6 state on a known adapter fails the recovery. The catch block
                    // then returns false unless the error counts as temporary.
                    if (previous.Ipv6Enabled is not null && previous.Ipv6Enabled != live.Ipv6Enabled)
                        throw new InvalidOperationException($"Состояние IPv6 изменилось на адаптере «{live.InterfaceAlias}». Для безопасного восстановления DNS требуется отключить и подключить ZentaFen заново.");
                    // The original DNS lists and modes are kept; only identity fields are
                    // refreshed, and the IPv6 state is filled in if it was unknown.
                    effective = previous with
                    {
                        InterfaceAlias = live.InterfaceAlias,
                        InterfaceIndex = live.InterfaceIndex,
                        InterfaceId = live.InterfaceId,
                        Ipv6Enabled = previous.Ipv6Enabled ?? live.Ipv6Enabled
                    };
                    var index = snapshots.FindIndex(x => ReferenceEquals(x, previous) || x == previous);
                    if (index >= 0) snapshots[index] = effective;
                }
                // An OS renewal can normally reuse its adapter ID, but remain robust when it
                // legitimately creates a separately manageable interface.
                if (previous is null && !snapshots.Any(x => !string.IsNullOrWhiteSpace(effective.InterfaceId) &&
                                        string.Equals(x.InterfaceId, effective.InterfaceId, StringComparison.OrdinalIgnoreCase)))
                    snapshots.Add(effective);
                // Only adapters present now are assigned; snapshots of absent adapters stay saved
                // so disconnect can still restore them.
                refreshed.Add(effective);
            }
            _persistent.AdapterSnapshots = snapshots;
            await _store.SaveAsync(_persistent, ct);
            var localDns = _persistent.Settings.DisconnectOnPoorNetwork
                ? await _adapters.GetListenAddressAsync(ct)
                : "127.0.0.1";
            var requiresIpv6 = refreshed.Any(x => x.RequiresIpv6Dns);
            foreach (var adapter in refreshed)
                DiagnosticWriter.Current?.Record("network", "recovery_dns_expected",
                    $"adapter={adapter.InterfaceAlias}; ipv6_enabled={adapter.RequiresIpv6Dns}; ipv4_dns={localDns}; ipv6_dns={(adapter.RequiresIpv6Dns ? "::1" : "unchanged")}");
            // A running proxy whose listen address or IPv6 listening no longer matches is
            // restarted, even if the caller did not ask.
            if (_proxy.IsRunning &&
                (!_proxy.ListenAddress.Equals(localDns, StringComparison.OrdinalIgnoreCase) ||
                 _proxy.ListensOnIpv6 != requiresIpv6))
            {
                restartProxy = true;
            }
            if (restartProxy && _proxy.IsRunning)
            {
                await _proxy.StopAsync();
                await _recoveryLog.WriteAsync("DNS-прокси перезапускается после изменения сети или неудачных проверок");
            }
            if (!_proxy.IsRunning)
            {
                await _proxy.StartAsync(upstream, localDns, GetBootstrapServers(snapshots), ct,
                    unlimitedDnsRequestTimeout: false,
                    listenForIpv6: requiresIpv6);
                await _recoveryLog.WriteAsync("DNS-прокси запущен на IPv4" + (requiresIpv6 ? " и IPv6" : ""));
            }
            await _adapters.AssignLocalAndFlushAsync(refreshed, localDns, ct);
            var verification = await _adapters.VerifyManagedDnsAsync(refreshed, localDns, "::1", ct);
            // A failed read-back throws into the catch below, which returns false unless the error
            // counts as temporary.
            if (!verification.Success)
                throw new InvalidOperationException(verification.Error ?? "DNS-настройки не подтверждены после восстановления");
            var probeTimeout = _persistent.Settings.DisconnectOnPoorNetwork
                ? HealthCheckTimeout
                : TimeSpan.FromSeconds(1);
            // Both listeners must prove their query path before traffic is attached; Max prevents
            // a healthy IPv4 listener from masking a stale/dead IPv6 one.
            var listenerProbe = ProbeListenersAsync(localDns, requiresIpv6, ct);
            var systemResolverProbe = ProbeDuringConnectionAsync(() => _probe.TestSystemResolverAsync(ct, probeTimeout));
            await Task.WhenAll(listenerProbe, systemResolverProbe);
            var listenerProbeLatency = await listenerProbe;
            var systemResolverLatency = await systemResolverProbe;
            DiagnosticWriter.Current?.Record("network", "recovery_dns_verified",
                $"adapters={refreshed.Count}; ipv6_adapters={refreshed.Count(x => x.RequiresIpv6Dns)}");
            // Same rule as in ConnectAsync: the slower probe counts, and a missing answer from
            // either side leaves latency null.
            var probeLatency = listenerProbeLatency is { } firstRecoveryLatency && systemResolverLatency is { } secondRecoveryLatency
                ? Math.Max(firstRecoveryLatency, secondRecoveryLatency)
                : (long?)null;
            // LocalDnsAddress is updated before WasConnected is saved, so a later restore replaces
            // the address actually in use.
            _persistent.LocalDnsAddress = localDns;
            _persistent.WasConnected = true;
            await _store.SaveAsync(_persistent, ct);
            ApplySleepSetting();
            BrowserDohPolicyManager.ApplyPolicies();
            ConnectionFlusher.EnableDoHBlock();
            ConnectionFlusher.FlushDnsAndCaches();
            var now = _time.GetUtcNow();
            // NotifyRestoreSucceeded is set only for resume recovery and only when the user asked for
            // restore notifications.
            _status = new ServiceStatus(ConnectionState.Connected, "DNS ZentaFen работает", upstream.MaskedDisplay, upstream.Protocol, probeLatency, _status.QueryCount, now,
                NotifyRestoreSucceeded: notify && _persistent.Settings.NotifyAfterRestore)
            {
                Health = DnsHealthState.Healthy,
                LastHealthCheck = now,
                LastHealthSuccess = now
            };
            DiagnosticWriter.Current?.Outcome("Подключение восстановлено автоматически");
            await _recoveryLog.WriteAsync("Подключение успешно восстановлено");
            if (probeLatency == null)
            {
                _status = _status with { LastHealthSuccess = null, LastSuccess = null };
                SetDegraded("Контрольный ответ пока не получен");
            }
            else
            {
                _poorSince = null;
                _healthFailures = 0;
            }
            // Started again because recovery may follow an earlier clean-disconnect signal.
            DnsWatchdog.Start(Environment.ProcessId);
            return true;
        }
        catch (Exception ex)
        {
            await _recoveryLog.WriteAsync("Не удалось восстановить подключение", ex);
            // A temporary error with the proxy still running and fallback disabled is reported as
            // degraded and counts as handled, so callers do not restore the original DNS.
            if (NetworkResilience.IsTemporary(ex) && _wantConnection && _proxy.IsRunning && !_persistent.Settings.DisconnectOnPoorNetwork)
            {
                SetDegraded(ToUserMessage(ex));
                return true;
            }
            return false;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Gated entry point for the "releaseport" command; ConnectAsync uses the core method directly
    /// because it already holds the gate.
    /// </summary>
    async Task<BackendResponse> ReleaseSharedAccessAsync(CancellationToken ct)
    {
        // Disable (start type 4) and stop both HNS and SharedAccess in one batch so HNS cannot
        // immediately restart SharedAccess; the previous start types are restored later.
        await _gate.WaitAsync(ct);
        try
        {
            return await ReleaseSharedAccessCoreAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must hold _gate. The owner text is checked for a leftover dnsproxy first, then for
    /// SharedAccess. Any other owner is refused. Any exception restores the services already
    /// recorded before being rethrown.
    /// </summary>
    async Task<BackendResponse> ReleaseSharedAccessCoreAsync(CancellationToken ct, string? knownOwner = null)
    {
        try
        {
            var owner = knownOwner ?? await _portCheck(ct);
            if (string.IsNullOrWhiteSpace(owner))
                return new BackendResponse { Success = true, Status = _status, Address = _persistent.LastUpstream, ConfigurationSource = _persistent.ConfigurationSource };

            if (IsDnsProxyOwner(owner))
            {
                await _connectionLog.WriteAsync($"Освобождение порта 53: завершаем процесс dnsproxy ({owner})...");
                TryKillProcessByOwnerString(owner);
                // Waits up to 10 × 100 ms. The loop also ends when a non-dnsproxy owner takes
                // over, which then goes through the SharedAccess check below.
                for (var i = 0; i < 10; i++)
                {
                    owner = await _portCheck(ct);
                    if (string.IsNullOrWhiteSpace(owner) || !IsDnsProxyOwner(owner)) break;
                    await Task.Delay(100, ct);
                }

                if (string.IsNullOrWhiteSpace(owner))
                {
                    _status = new ServiceStatus(ConnectionState.Disconnected, "Порт 53 освобождён", null, null, null, 0, null);
                    await _connectionLog.WriteAsync("Процесс dnsproxy завершён, порт 53 освобождён");
                    return new BackendResponse { Success = true, Status = _status, Address = _persistent.LastUpstream, ConfigurationSource = _persistent.ConfigurationSource };
                }
            }

            // Only SharedAccess is handled past this point; any other owner produces a failed
            // response without stopping services.
            if (!owner.Contains("SharedAccess", StringComparison.OrdinalIgnoreCase))
                return Fail("Порт 53 занят другим приложением: " + owner);

            string[] serviceNames = ["hns", "SharedAccess"];
            foreach (var serviceName in serviceNames)
            {
                // A service already recorded is skipped, so a second release does not overwrite
                // the start type and running state captured before the first.
                if (_persistent.ServicesStoppedByApp.Contains(serviceName, StringComparer.OrdinalIgnoreCase))
                    continue;
                _persistent.ServiceStartValuesBeforeStop[serviceName] = _adapters.GetServiceStartValue(serviceName);
                if (await _adapters.IsServiceRunningAsync(serviceName, ct))
                    _persistent.ServicesRunningBeforeStop.Add(serviceName);
                _persistent.ServicesStoppedByApp.Add(serviceName);
            }
            // The originals are saved before any service changes, so a crash mid-way still leaves
            // enough to restore them.
            await _store.SaveAsync(_persistent, ct);
            foreach (var serviceName in serviceNames)
            {
                await _adapters.SetServiceStartValueAsync(serviceName, 4, ct);
                await _adapters.StopServiceAsync(serviceName, ct);
            }
            // Polls up to 40 × 120 ms, about 4.8 seconds. Success only means the owner no longer
            // mentions SharedAccess; another process may hold the port, which ConnectAsync checks
            // afterwards.
            for (var i = 0; i < 40; i++)
            {
                owner = await _portCheck(ct);
                if (owner?.Contains("SharedAccess", StringComparison.OrdinalIgnoreCase) != true)
                {
                    _status = new ServiceStatus(ConnectionState.Disconnected, "Порт 53 освобождён", null, null, null, 0, null);
                    await _connectionLog.WriteAsync("Службы HNS и SharedAccess временно остановлены для освобождения порта 53");
                    return new BackendResponse { Success = true, Status = _status, Address = _persistent.LastUpstream, ConfigurationSource = _persistent.ConfigurationSource };
                }
                await Task.Delay(120, ct);
            }
            throw new InvalidOperationException("Служба SharedAccess не освободила порт 53");
        }
        catch
        {
            // Uses no token so the restore runs even when ct caused the failure.
            await RestoreStoppedServicesAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Two passes over the recorded services. The first pass restores start types, defaulting to 3
    /// when none was saved. The second pass, in reverse order, restarts services that were running
    /// and only then removes their records, so a service that failed either step stays recorded for
    /// the next call.
    /// </summary>
    async Task RestoreStoppedServicesAsync(CancellationToken ct)
    {
        var services = _persistent.ServicesStoppedByApp.ToArray();
        HashSet<string> configured = new(StringComparer.OrdinalIgnoreCase);
        foreach (var serviceName in services)
        {
            try
            {
                var startupType = _persistent.ServiceStartValuesBeforeStop.TryGetValue(serviceName, out var value) ? value : 3;
                await _adapters.SetServiceStartValueAsync(serviceName, startupType, ct);
                configured.Add(serviceName);
            }
            catch (Exception ex)
            {
                await _recoveryLog.WriteAsync("Не удалось восстановить тип запуска службы Windows: " + serviceName, ex);
            }
        }
        // Reverse order starts SharedAccess before hns, the opposite of the order in which they
        // were stopped.
        foreach (var serviceName in services.Reverse())
        {
            if (!configured.Contains(serviceName)) continue;
            try
            {
                // State without a running list: SharedAccess is assumed to have been running.
                var wasRunning = _persistent.ServicesRunningBeforeStop.Contains(serviceName, StringComparer.OrdinalIgnoreCase) ||
                    (serviceName.Equals("SharedAccess", StringComparison.OrdinalIgnoreCase) && _persistent.ServicesRunningBeforeStop.Count == 0);
                if (wasRunning) await _adapters.StartServiceAsync(serviceName, ct);
                _persistent.ServicesStoppedByApp.RemoveAll(x => x.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
                _persistent.ServicesRunningBeforeStop.RemoveAll(x => x.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
                _persistent.ServiceStartValuesBeforeStop.Remove(serviceName);
                await _recoveryLog.WriteAsync(wasRunning
                    ? "Служба Windows запущена повторно: " + serviceName
                    : "Тип запуска службы Windows восстановлен: " + serviceName);
            }
            catch (Exception ex)
            {
                await _recoveryLog.WriteAsync("Не удалось повторно запустить службу Windows: " + serviceName, ex);
            }
        }
        // Saved without a token so the updated records persist even if ct is cancelled.
        await _store.SaveAsync(_persistent, CancellationToken.None);
    }

    /// <summary>
    /// Failures in the restore steps are reported through the RestoreFailed status rather than
    /// thrown. _wantConnection is left unchanged, so the health monitor can reconnect from
    /// SystemDns.
    /// </summary>
    async Task RestoreOriginalAfterFailureAsync(CancellationToken ct, bool gateHeld = false)
    {
        // All steps here share one 30-second budget, including the wait for the gate.
        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        if (!gateHeld) await _gate.WaitAsync(cleanup.Token);
        try
        {
            try
            {
                _sleep.Disable();
                // Set when the exact snapshot restore fails. The cleanup then relies on
                // SanitizeDeadDnsAsync, and the final status says DNS was reset to DHCP.
                var resetToDhcp = false;
                if (_persistent.AdapterSnapshots.Count > 0)
                {
                    try
                    {
                        await RestoreSavedDnsAsync(cleanup.Token);
                    }
                    catch (Exception ex)
                    {
                        resetToDhcp = true;
                        await _recoveryLog.WriteAsync("Точное восстановление снимка DNS не удалось; сбрасываем локальный DNS на автоматический DHCP", ex);
                    }
                }
                // The proxy is stopped whether or not the snapshot restore worked, and the
                // watchdog is told not to self-heal.
                await _proxy.StopAsync();
                DnsWatchdog.SignalCleanDisconnect();
                _persistent.WasConnected = false;
                _persistent.LocalDnsAddress = null;
                _persistent.AdapterSnapshots = [];
                // Catches adapters still pointing at the dead loopback listener, including after a
                // failed snapshot restore.
                await _adapters.SanitizeDeadDnsAsync(cleanup.Token);
                await RestoreStoppedServicesAsync(cleanup.Token);
                await _store.SaveAsync(_persistent, cleanup.Token);
                await _adapters.FlushCacheAsync(cleanup.Token);
                BrowserDohPolicyManager.RemovePolicies();
                ConnectionFlusher.EnsureLegacyDoHBlockRemovedInBackground();
                ConnectionFlusher.FlushDnsAndCaches();
                // SystemDns leaves _wantConnection unchanged, so CheckHealthOnceAsync can retry
                // the upstream once Windows reports a network.
                _status = new ServiceStatus(ConnectionState.SystemDns, resetToDhcp ? "DNS сброшен на автоматический (DHCP)" : "Используется DNS сети", null, null, null, 0, null);
                DiagnosticWriter.Current?.Outcome(resetToDhcp
                    ? "Зависший DNS сброшен на автоматический DHCP"
                    : "Исходный DNS восстановлен; используется DNS сети");
            }
            catch (Exception ex)
            {
                _status = new ServiceStatus(ConnectionState.RestoreFailed, "Не удалось восстановить DNS", null, null, null, 0, null, ToUserMessage(ex));
                DiagnosticWriter.Current?.Incident("restore_failed", ex.ToString());
                await _recoveryLog.WriteAsync("Не удалось восстановить системный DNS", ex);
            }
        }
        finally { if (!gateHeld) _gate.Release(); }
    }

    /// <summary>
    /// Last-resort recovery for a machine left with DNS pointed at the dead loopback proxy (a hung
    /// start, crash, or exhausted restarts). Unlike <see cref="RestoreOriginalAfterFailureAsync"/>
    /// it discards any saved snapshot in favour of automatic DHCP DNS, and finally flushes the
    /// resolver cache.
    /// </summary>
    public async Task ForceDhcpResetAsync(CancellationToken ct, bool gateHeld = false)
    {
        // Invalidate any in-flight connect intent before taking the gate.
        Interlocked.Increment(ref _intentGeneration);
        // Unlike RestoreOriginalAfterFailureAsync, this drops intent, so the health monitor does
        // not reconnect afterwards.
        _wantConnection = false;
        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        if (!gateHeld) await _gate.WaitAsync(cleanup.Token);
        try
        {
            // No snapshot restore happens here. Adapters are handled only by SanitizeDeadDnsAsync,
            // and exceptions propagate to the caller.
            _sleep.Disable();
            await _proxy.StopAsync();
            DnsWatchdog.SignalCleanDisconnect();
            _persistent.WasConnected = false;
            _persistent.WasConnectedBeforeSleep = false;
            _persistent.LocalDnsAddress = null;
            // Snapshots are discarded before saving, so a later startup does not try to restore
            // them.
            _persistent.AdapterSnapshots = [];

            await _adapters.SanitizeDeadDnsAsync(cleanup.Token);
            await RestoreStoppedServicesAsync(cleanup.Token);
            await _store.SaveAsync(_persistent, cleanup.Token);
            await _adapters.FlushCacheAsync(cleanup.Token);
            BrowserDohPolicyManager.RemovePolicies();
            ConnectionFlusher.EnsureLegacyDoHBlockRemovedInBackground();
            ConnectionFlusher.FlushDnsAndCaches();
            _status = new ServiceStatus(ConnectionState.Disconnected, "Используется автоматический DNS (DHCP)", null, null, null, 0, null);
            DiagnosticWriter.Current?.Outcome("DNS сброшен на автоматический DHCP");
        }
        finally { if (!gateHeld) _gate.Release(); }
    }

    /// <summary>
    /// MaxQueryEntries is clamped to 100..50,000, so 20 becomes 100. The JSON round trip stores a
    /// separate copy instead of the caller's object.
    /// </summary>
    async Task UpdateSettingsAsync(AppSettings settings, CancellationToken ct)
    {
        settings.MaxQueryEntries = Math.Clamp(settings.MaxQueryEntries, 100, 50_000);
        _persistent.Settings = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings))!;
        await _store.SaveAsync(_persistent, ct);
        ApplySleepSetting();
    }

    async Task MigrateQueryLogAsync(CancellationToken ct)
    {
        // A non-empty v1 query log is moved aside once; later clears must not repeat this.
        if (_persistent.QueryLogFormatVersion >= 2) return;
        if (File.Exists(_paths.QueryLog) && new FileInfo(_paths.QueryLog).Length > 0)
        {
            // The moved file is named with the local time in yyyyMMdd-HHmmss form, placed beside
            // the other logs.
            var legacy = Path.Combine(_paths.Logs, $"queries.legacy-v1-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
            File.Move(_paths.QueryLog, legacy);
            await _connectionLog.WriteAsync("Старый журнал DNS-запросов сохранён как " + Path.GetFileName(legacy));
        }
        // Set even when there was no file to move, so the check above skips this on every later
        // start.
        _persistent.QueryLogFormatVersion = 2;
        await _store.SaveAsync(_persistent, ct);
    }

    /// <summary>
    /// Sleep is blocked only while connected with PreventAutomaticSleep on; every other combination
    /// releases the inhibitor.
    /// </summary>
    void ApplySleepSetting()
    {
        if (_persistent.WasConnected && _persistent.Settings.PreventAutomaticSleep) _sleep.Enable();
        else _sleep.Disable();
    }

    /// <summary>
    /// Runs for each query the proxy reports. It adds the entry to the in-memory list, bumps the
    /// status counter, and optionally queues the entry for the file log.
    /// </summary>
    void OnQuery(DnsQueryEntry entry)
    {
        _queries.Enqueue(entry);
        // Trims oldest entries down to the limit. Example: with a limit of 100 and 101 entries,
        // one is dequeued.
        while (_queries.Count > _persistent.Settings.MaxQueryEntries && _queries.TryDequeue(out _)) { }
        // Swapped in only over the status it was made from, so a status that a connect or recovery
        // sets meanwhile is never overwritten with a stale copy.
        ServiceStatus seen;
        // The write goes straight to the backing field, so counting queries bypasses the status
        // setter and adds no diagnostic records. A failed swap rereads the status and retries.
        do seen = _currentStatus;
        while (!ReferenceEquals(Interlocked.CompareExchange(ref _currentStatus, seen with { QueryCount = seen.QueryCount + 1, LastSuccess = entry.Success ? entry.Timestamp : seen.LastSuccess }, seen), seen));
        // Query lines are written only when saving is enabled and verbose diagnostics are active.
        if (_persistent.Settings.SaveQueryLog && (DiagnosticWriter.Current?.Verbose ?? false))
            _queryQueue.Writer.TryWrite(entry);
    }

    void OnProxyExit()
    {
        // Reacts only to an unexpected exit of a wanted, connected session that is not being
        // disconnected.
        if (_stopping || !_wantConnection || !_persistent.WasConnected || _status.State is ConnectionState.Disconnected or ConnectionState.Disconnecting) return;
        // Recovery runs in the background because this is an event callback. RecoverExistingAsync
        // takes the gate, and a full restore follows if recovery fails.
        _ = Task.Run(async () =>
        {
            DiagnosticWriter.Current?.Incident("proxy_exit", "Аварийное завершение DNS-прокси");
            await _connectionLog.WriteAsync("Аварийное завершение DNS-прокси");
            if (await RecoverExistingAsync(notify: false, CancellationToken.None)) return;
            await RestoreOriginalAfterFailureAsync(CancellationToken.None);
        });
    }

    /// <summary>
    /// Latency is cleared on every transition, while the query count and last success time carry
    /// over.
    /// </summary>
    void SetStatus(ConnectionState state, string text, ParsedUpstream? upstream = null) =>
        _status = new ServiceStatus(state, text, upstream?.MaskedDisplay, upstream?.Protocol, null, _status.QueryCount, _status.LastSuccess);

    /// <summary>
    /// The adapter DNS addresses, excluding loopback, that the proxy may use for its bootstrap
    /// lookups; both IPv4 and IPv6 servers are included.
    /// </summary>
    static IEnumerable<string> GetBootstrapServers(IEnumerable<AdapterDnsSnapshot> snapshots) =>
        snapshots.SelectMany(x => x.Ipv4Servers.Concat(x.Ipv6Servers)).Where(x => x != "127.0.0.1" && x != "::1");

    async Task<string?> Port53OwnerAsync(CancellationToken ct)
    {
        // Our own running proxy is expected on port 53; never classify it as a foreign service.
        if (!_proxy.IsRunning)
        {
            var owner = await _adapters.FindPort53OwnerAsync(ct);
            if (!string.IsNullOrWhiteSpace(owner)) return owner;
        }

        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
            using var tcp = new TcpListener(IPAddress.Loopback, 53);
            tcp.Start();
            tcp.Stop();
            return string.Empty;
        }
        catch
        {
            return await _adapters.FindPort53OwnerAsync(ct);
        }
    }

    /// <summary>
    /// Snapshot interfaces are used when present. With none saved, the currently active adapters
    /// are used, but only if the session was marked connected. Any exception counts as "not
    /// managed".
    /// </summary>
    async Task<bool> SafeManagedAdaptersUseManagedDns(CancellationToken ct)
    {
        try
        {
            var interfaces = _persistent.AdapterSnapshots.Select(x => x.InterfaceIndex).Distinct().ToArray();
            if (interfaces.Length == 0)
            {
                if (!_persistent.WasConnected) return false;
                var discovered = await _adapters.CaptureActiveAsync(ct);
                interfaces = discovered.Select(x => x.InterfaceIndex).Distinct().ToArray();
            }
            if (interfaces.Length == 0) return false;
            return await _adapters.UsesManagedDnsAsync(interfaces, _persistent.LocalDnsAddress, ct);
        }
        catch { return false; }
    }

    /// <summary>
    /// Matching is by substring, ignoring case, so any owner text that mentions dnsproxy counts.
    /// </summary>
    static bool IsDnsProxyOwner(string? owner)
    {
        if (string.IsNullOrWhiteSpace(owner)) return false;
        return owner.Contains("dnsproxy", StringComparison.OrdinalIgnoreCase);
    }

    static bool TryKillProcessByOwnerString(string owner)
    {
        try
        {
            // Supported formats:
            //   "dnsproxy (PID 1234)"
            //   "dnsproxy (PID 1234) (UDP); dnsproxy (PID 5678) (TCP)"
            //   "dnsproxy (PID 1234); svchost (PID 1358); службы: SharedAccess"
            var m = Regex.Match(owner, @"^(?<name>.+?)\s+\(PID\s+(?<pid>\d+)\)", RegexOptions.IgnoreCase);
            // Only the first "name (PID n)" pair is used. Example: "dnsproxy (PID 1234) (UDP);
            // dnsproxy (PID 5678) (TCP)" targets 1234.
            if (!m.Success || !int.TryParse(m.Groups["pid"].Value, out var pid)) return false;

            var name = m.Groups["name"].Value.Trim();
            // Owner strings that list Windows services are refused outright, even when the leading
            // process could be ended.
            if (name.Length == 0 || owner.Contains("; службы:", StringComparison.OrdinalIgnoreCase)) return false;

            using var process = Process.GetProcessById(pid);
            // The live process name must equal the parsed name, so a PID reused by another program
            // is not ended.
            if (!string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase)) return false;
            // Core system and service-host process names are refused by name.
            if (process.ProcessName.Equals("svchost", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.Equals("services", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.Equals("System", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.Equals("wininit", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.Equals("csrss", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.Equals("lsass", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.Equals("winlogon", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.Equals("smss", StringComparison.OrdinalIgnoreCase))
                return false;

            // A dnsproxy owner also takes any other orphaned dnsproxy processes with it.
            if (process.ProcessName.Contains("dnsproxy", StringComparison.OrdinalIgnoreCase))
                DnsProxyManager.KillOrphanedDnsProxyProcesses();
            if (!process.HasExited)
            {
                // A whole process tree is killed only for dnsproxy; other processes are killed
                // alone. The method then waits up to 1.5 seconds.
                process.Kill(entireProcessTree: process.ProcessName.Contains("dnsproxy", StringComparison.OrdinalIgnoreCase));
                process.WaitForExit(1500);
            }
            // The result reports whether the process actually exited; any exception above returns
            // false.
            return process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Failure responses built here carry no Status or Settings.
    /// </summary>
    static BackendResponse Fail(string error) => new() { Success = false, Error = error };

    /// <summary>
    /// Maps exception types to short user messages. FormatException and TimeoutException pass their
    /// own text, TLS failures get a fixed text, socket errors omit details, and everything else
    /// shows the exception message.
    /// </summary>
    static string ToUserMessage(Exception ex) => ex switch
    {
        FormatException fx => fx.Message,
        FileNotFoundException => "Не удалось запустить DNS-прокси: " + ex.Message,
        System.Security.Authentication.AuthenticationException => "TLS-сертификат недействителен",
        TimeoutException te => te.Message,
        HttpRequestException => "DNS-сервер не отвечает: " + ex.Message,
        SocketException => "DNS-сервер не отвечает",
        _ => ex.Message
    };

    /// <summary>
    /// Order matters: handlers stop reacting first, then the proxy stops, then the query channel is
    /// completed. The writer gets up to 3 seconds to drain before the gate is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stopping = true;
        _sleep.Dispose();
        await _proxy.StopAsync();
        _queryQueue.Writer.TryComplete();
        await _queryWriter.WaitAsync(TimeSpan.FromSeconds(3));
        _gate.Dispose();
    }
}
