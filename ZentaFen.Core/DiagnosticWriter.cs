/*
 * Records diagnostic events into a five-minute in-memory window and two bounded queues, one for
 * warnings and errors and one for everything else, and a background loop drains both queues to
 * JSON-lines files. An incident opens a two-minute capture window. Events recorded inside the
 * window carry the incident id and go to that incident's own file, and up to 2000 earlier recent
 * events are copied into it. The constructor reloads saved incidents and reports an unclean exit
 * if the "running" marker survived the last run. DisposeAsync stops the worker and removes the
 * marker. _sync guards the incident list and the recent window, and _disk serializes every file
 * operation.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace ZentaFen.Core;

/// <summary>Durable local diagnostics for unexpected network failures.</summary>
public sealed class DiagnosticWriter : IAsyncDisposable {
    /// <summary>
    /// Warning and error events wait in _important and all others in _normal, so a flood of routine
    /// events cannot push out errors.
    /// </summary>
    private readonly string _directory; private readonly ConcurrentQueue<DiagnosticEvent> _normal = new(), _important = new();
    /// <summary>
    /// Holds at most 10000 events and none older than five minutes; it is only touched under _sync.
    /// </summary>
    private readonly Queue<DiagnosticEvent> _recent = new();
    /// <summary>
    /// The semaphore's maximum count is 1, so many Record calls between flushes collapse into a
    /// single wake-up.
    /// </summary>
    private readonly object _sync = new(); private readonly SemaphoreSlim _signal = new(0, 1); private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// _started is a monotonic timestamp, so the elapsed milliseconds in each event do not move
    /// when the wall clock changes.
    /// </summary>
    private readonly TimeProvider _clock; private readonly long _started;
    private readonly SemaphoreSlim _disk = new(1, 1);
    /// <summary>
    /// Incidents are loaded sorted by StartedAt and later only appended, so the last entry is the
    /// newest and Trim removes from the front.
    /// </summary>
    private readonly Task _worker; private readonly List<DiagnosticIncident> _incidents = [];
    private readonly long _fileLimit;
    /// <summary>
    /// _sequence numbers events within this run, so RunId plus Sequence identifies an event across
    /// files.
    /// </summary>
    private long _sequence, _dropped, _writeErrors;
    private volatile bool _disposed;
    private DateTimeOffset _verboseUntil;
    public static DiagnosticWriter? Current { get; set; }
    public event Action? IncidentCreated;
    public string RunId { get; } = Guid.NewGuid().ToString("N"); public string? AttemptId { get; private set; }
    public long Dropped => Interlocked.Read(ref _dropped); public long WriteErrors => Interlocked.Read(ref _writeErrors);
    public bool Verbose => _clock.GetUtcNow() < _verboseUntil;
    /// <summary>
    /// Both properties return copies taken under the lock, so callers can enumerate them while
    /// other threads keep recording.
    /// </summary>
    public IReadOnlyList<DiagnosticIncident> Incidents { get { lock (_sync) { return [.. _incidents]; } } }
    public IReadOnlyList<DiagnosticEvent> Recent { get { lock (_sync) { return [.. _recent]; } } }
    public DiagnosticWriter(string directory, TimeProvider? clock = null, long fileLimit = 5_000_000) {
        _directory = directory; _clock = clock ?? TimeProvider.System; _started = _clock.GetTimestamp(); _fileLimit = fileLimit;
        // Any failure while loading incidents or writing the marker only increments WriteErrors,
        // and construction goes on.
        try {
            Directory.CreateDirectory(directory);
            foreach (string file in Directory.GetFiles(directory, "incident-*.json")) {
                // A file is accepted only if its Id is a 32-digit "N" GUID and the file name is
                // exactly incident-<Id>.json; unreadable or mismatched files are skipped.
                try { var incident = JsonSerializer.Deserialize<DiagnosticIncident>(File.ReadAllText(file)); if (incident is not null && Guid.TryParseExact(incident.Id, "N", out _) && Path.GetFileName(file) == $"incident-{incident.Id}.json") _incidents.Add(incident); } catch { }
            }
            _incidents.Sort((a, b) => a.StartedAt.CompareTo(b.StartedAt));
            // The marker is deleted only at the end of a completed DisposeAsync, so finding it
            // means the previous run did not shut down normally.
            if (File.Exists(Path.Combine(directory, "running"))) { Incident("unclean_exit", "Предыдущий запуск завершился нештатно; причина неизвестна"); }
            File.WriteAllText(Path.Combine(directory, "running"), RunId);
        } catch { Interlocked.Increment(ref _writeErrors); }
        _worker = Task.Run(ConsumeAsync); Record("app", "started", $"app={Assembly.GetEntryAssembly()?.GetName().Version}; dnsproxy=0.86.0-zentafen.1; os={Environment.OSVersion.Version}");
    }
    public void BeginAttempt() { AttemptId = Guid.NewGuid().ToString("N"); Record("connection", "attempt_started", "Начата попытка подключения"); }
    /// <summary>
    /// Enabling sets a deadline 30 minutes ahead; disabling sets MinValue, which makes Verbose
    /// false at once.
    /// </summary>
    public void SetVerbose(bool enabled) { _verboseUntil = enabled ? _clock.GetUtcNow().AddMinutes(30) : DateTimeOffset.MinValue; Record("diagnostics", "verbose", enabled ? "Подробный режим на 30 минут" : "Подробный режим выключен"); }
    public void Record(string component, string code, string message, string level = "info", string? requestId = null) {
        // After disposal, events are discarded without being counted in Dropped.
        if (_disposed) return;
        DiagnosticEvent item;
        lock (_sync) {
            // The active incident is the newest one whose capture window has not ended, and its Id
            // tags the event.
            var now = _clock.GetUtcNow(); var incident = _incidents.LastOrDefault(x => x.CaptureUntil >= now);
            item = new DiagnosticEvent(Interlocked.Increment(ref _sequence), now, (long)_clock.GetElapsedTime(_started).TotalMilliseconds, RunId, AttemptId, incident?.Id, component, level, code, DiagnosticPrivacy.Clean(message), requestId);
            // Oldest events are evicted while more than 10000 remain or the oldest is over five
            // minutes old.
            _recent.Enqueue(item); while (_recent.Count > 10000 || (_recent.TryPeek(out var oldest) && oldest.At < now.AddMinutes(-5))) _recent.Dequeue();
        }
        // Only the exact levels "warning" and "error" use the important queue. Beyond 2000
        // important or 8000 normal events, the oldest in that queue are dropped and counted.
        var queue = level is "warning" or "error" ? _important : _normal; queue.Enqueue(item);
        while (queue.Count > (queue == _important ? 2000 : 8000) && queue.TryDequeue(out _)) Interlocked.Increment(ref _dropped);
        // If a wake-up is already pending, Release throws SemaphoreFullException, which is
        // ignored.
        try { _signal.Release(); } catch (SemaphoreFullException) { }
    }
    /// <summary>
    /// A new incident is created only when no capture window is open; triggers inside an open
    /// window add an error event to the existing incident and return its Id.
    /// </summary>
    public string Incident(string trigger, string message) {
        lock (_sync) {
            var now = _clock.GetUtcNow();
            var incident = _incidents.LastOrDefault(x => x.CaptureUntil >= now);
            if (incident is null) {
                incident = new DiagnosticIncident(Guid.NewGuid().ToString("N"), now, now.AddMinutes(2), DiagnosticPrivacy.Clean(trigger), "Итог не подтверждён"); _incidents.Add(incident);
                // The event is raised on the thread pool, so handlers do not run while _sync is
                // held, and their exceptions are swallowed.
                _ = Task.Run(() => { try { IncidentCreated?.Invoke(); } catch { } });
                // Copies keep their original Sequence, so in the incident file they sort before
                // later events; the originals stay in their own files.
                foreach (var pre in _recent.TakeLast(2000)) _normal.Enqueue(pre with { IncidentId = incident.Id });
            }
            // Record takes _sync again, which works because Monitor locks are reentrant; the new
            // window now tags this event too.
            Record("incident", trigger, message, "error");
            return incident.Id;
        }
    }
    /// <summary>
    /// Only the newest incident is updated, and only while its window is open; the outcome event is
    /// recorded in every case.
    /// </summary>
    public void Outcome(string outcome) { lock (_sync) { var incident = _incidents.LastOrDefault(); if (incident is not null && incident.CaptureUntil >= _clock.GetUtcNow()) _incidents[^1] = incident with { Outcome = outcome }; } Record("connection", "outcome", outcome); }
    private async Task ConsumeAsync() {
        while (!_stop.IsCancellationRequested) {
            // The one-second timeout makes the loop check the stop token even when no signal
            // arrives.
            try { await _signal.WaitAsync(TimeSpan.FromSeconds(1)); if (!_normal.IsEmpty || !_important.IsEmpty) await FlushAsync(); }
            catch { Interlocked.Increment(ref _writeErrors); }
        }
        // One last flush after stopping writes whatever was still queued.
        await FlushAsync();
    }
    public async Task<IReadOnlyList<DiagnosticEvent>> UploadEventsAsync() {
        await FlushAsync(); await _disk.WaitAsync();
        try {
            var result = new List<DiagnosticEvent>();
            // Takes the four most recently written files of any kind, including rotated .jsonl.N
            // files, and reads only their last 3000 lines each.
            foreach (var file in Directory.GetFiles(_directory, "*.jsonl*").OrderByDescending(File.GetLastWriteTimeUtc).Take(4))
                foreach (var line in File.ReadLines(file).TakeLast(3000)) {
                    // Events older than seven days are skipped, and so are lines that are not
                    // valid JSON.
                    try { var item = JsonSerializer.Deserialize<DiagnosticEvent>(line); if (item is not null && item.At > _clock.GetUtcNow().AddDays(-7)) result.Add(item); }
                    catch (JsonException) { }
                }
            // Events that appear in more than one file, such as incident backfill copies, collapse
            // on (RunId, Sequence); the newest 500 by time are returned.
            return [.. result.DistinctBy(x => (x.RunId, x.Sequence)).OrderBy(x => x.At).TakeLast(500)];
        } finally { _disk.Release(); }
    }
    public async Task FlushAsync() {
        await _disk.WaitAsync();
        // A failure at any step ends the flush and only increments WriteErrors.
        try {
            Directory.CreateDirectory(_directory);
            var batch = new List<DiagnosticEvent>();
            // Important events are drained first, and one flush takes at most 10000 events; the
            // rest wait for the next wake-up.
            for (; batch.Count < 10000 && (_important.TryDequeue(out var item) || _normal.TryDequeue(out item)); ) batch.Add(item);
            // Untagged events go to events.jsonl and tagged ones to incident-<Id>.jsonl.
            foreach (var group in batch.GroupBy(x => x.IncidentId is null ? "events" : $"incident-{x.IncidentId}")) {
                var path = Path.Combine(_directory, group.Key + ".jsonl"); Rotate(path);
                var text = string.Join(Environment.NewLine, group.OrderBy(x => x.Sequence).Select(x => JsonSerializer.Serialize(x))) + Environment.NewLine;
                await File.AppendAllTextAsync(path, text);
            }
            // Every known incident's metadata file is rewritten on each flush, so outcome changes
            // reach disk.
            foreach (var incident in Incidents) await File.WriteAllTextAsync(Path.Combine(_directory, $"incident-{incident.Id}.json"), JsonSerializer.Serialize(incident));
            Trim();
        } catch { Interlocked.Increment(ref _writeErrors); }
        finally { _disk.Release(); }
    }
    /// <summary>
    /// At the limit, .3 moves to .4, .2 to .3, .1 to .2 and the live file to .1; .4 is overwritten,
    /// so four old generations are kept.
    /// </summary>
    private void Rotate(string path) {
        if (!File.Exists(path) || new FileInfo(path).Length < _fileLimit) return;
        for (int i = 3; i >= 1; i--) if (File.Exists(path + "." + i)) File.Move(path + "." + i, path + "." + (i + 1), true);
        File.Move(path, path + ".1", true);
    }
    private void Trim() {
        // Drops the oldest incidents while more than 20 exist or the oldest started over seven
        // days ago, deleting every incident-<Id>.* file it has.
        lock (_sync) while (_incidents.Count > 20 || (_incidents.Count > 0 && _incidents[0].StartedAt < _clock.GetUtcNow().AddDays(-7))) { var old = _incidents[0]; _incidents.RemoveAt(0); foreach (var file in Directory.GetFiles(_directory, $"incident-{old.Id}.*")) File.Delete(file); }
        foreach (var pattern in new[] { "events*", "incident-*" }) {
            var files = new DirectoryInfo(_directory).GetFiles(pattern).OrderByDescending(x => x.LastWriteTimeUtc).ToArray(); long bytes = 0;
            // Files are walked newest first. Once the running total passes 100,000,000 bytes,
            // every older file of that pattern is deleted, as is any file unchanged for seven
            // days.
            foreach (var file in files) { bytes += file.Length; if (bytes > 100_000_000 || file.LastWriteTimeUtc < _clock.GetUtcNow().AddDays(-7).UtcDateTime) file.Delete(); }
        }
    }
    public async Task ExportAsync(string destination, string? technicalDirectory = null) {
        await FlushAsync(); await _disk.WaitAsync();
        try {
            using var archive = System.IO.Compression.ZipFile.Open(destination, System.IO.Compression.ZipArchiveMode.Create);
            // Writes one text entry into the archive.
            async Task entry(string name, string content) { using var writer = new StreamWriter(archive.CreateEntry(name).Open()); await writer.WriteAsync(content); }
            await entry("manifest.json", JsonSerializer.Serialize(new { schema = 1, runId = RunId, exportedAt = _clock.GetUtcNow(), dropped = Dropped, writeErrors = WriteErrors, app = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(), dnsproxy = "0.86.0-zentafen.1", minidumpAttached = false }));
            await entry("summary.txt", "ZentaFen Windows diagnostics\nПричины в журнале являются наблюдениями; выводы требуют проверки.\n" + string.Join("\n", Incidents.Select(x => $"{x.StartedAt:O} {x.Trigger}: {x.Outcome}")));
            await entry("incidents.json", JsonSerializer.Serialize(Incidents));
            // Event logs and incident files are copied under "events/".
            foreach (var file in Directory.GetFiles(_directory).Where(x => Path.GetFileName(x).StartsWith("events") || Path.GetFileName(x).StartsWith("incident-"))) {
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                using var writer = new StreamWriter(archive.CreateEntry("events/" + Path.GetFileName(file)).Open());
                while (await reader.ReadLineAsync() is { } line) {
                    // Files whose names contain ".jsonl" are rewritten event by event, with each
                    // Message passed through ForExport and bad lines dropped; incident .json files
                    // are copied as they are.
                    if (file.Contains(".jsonl", StringComparison.Ordinal)) { try { var item = JsonSerializer.Deserialize<DiagnosticEvent>(line); if (item is not null) await writer.WriteLineAsync(JsonSerializer.Serialize(item with { Message = DiagnosticPrivacy.ForExport(item.Message) })); } catch (JsonException) { } }
                    else await writer.WriteLineAsync(line);
                }
            }
            // Only Connection.log, Recovery.log and DnsProxy.log of at most 5,000,000 bytes are
            // taken, and each line is passed through ForExport.
            if (technicalDirectory is not null && Directory.Exists(technicalDirectory))
                foreach (var file in Directory.GetFiles(technicalDirectory, "*.log").Where(x => Path.GetFileName(x) is "Connection.log" or "Recovery.log" or "DnsProxy.log").Where(x => new FileInfo(x).Length <= 5_000_000)) {
                    using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    using var writer = new StreamWriter(archive.CreateEntry("technical/" + Path.GetFileName(file)).Open());
                    while (await reader.ReadLineAsync() is { } line) await writer.WriteLineAsync(DiagnosticPrivacy.ForExport(line));
                }
        } finally { _disk.Release(); }
    }
    public async ValueTask DisposeAsync() {
        // The stop event is recorded before _disposed is set, since Record ignores calls after
        // that; a second call returns at once.
        if (_disposed) return; Record("app", "stopped", "Штатное завершение приложения"); _disposed = true;
        _stop.Cancel();
        // Wakes the worker so it exits without waiting out its one-second timeout.
        try { _signal.Release(); } catch (SemaphoreFullException) { }
        // The marker is deleted only if the worker finishes within five seconds; otherwise the
        // timeout is swallowed and the next start reports unclean_exit.
        try { await _worker.WaitAsync(TimeSpan.FromSeconds(5)); File.Delete(Path.Combine(_directory, "running")); } catch { }
    }
}
