using System.Diagnostics;
using System.Text;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Runs the bundled dnsproxy 0.86 executable as a child process. Every output line goes to
/// logs/DnsProxy.log and through DnsProxyLogParser, so queries reach QueryObserved with
/// increasing ids.
/// </summary>
public sealed class DnsProxyManager(ServicePaths paths) : IDnsProxyManager
{
    /// <summary>
    /// How long StartAsync waits for the proxy to report its listeners before taking a process that
    /// is still alive as running.
    /// </summary>
    static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(5);
    readonly RotatingLog _log = new(paths.Logs, "DnsProxy");
    /// <summary>
    /// Serializes StartAsync and StopAsync, so a start and a stop never interleave.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    Process? _process;
    /// <summary>
    /// The process StopAsync is ending; its exit is expected and raises no UnexpectedExit.
    /// </summary>
    Process? _stopping;
    /// <summary>
    /// Not reset between starts, so ids keep increasing across restarts. It uses Interlocked
    /// because stdout and stderr lines arrive on different threads.
    /// </summary>
    long _queryId;

    public event Action<DnsQueryEntry>? QueryObserved;
    public event Action? UnexpectedExit;
    public bool IsRunning => _process is { HasExited: false };
    public string ListenAddress { get; private set; } = "127.0.0.1";
    public bool ListensOnIpv6 { get; private set; }

    /// <summary>
    /// Replaces any running proxy. Returns once the proxy reports listening, exits, or StartupWait
    /// passes. An early exit throws InvalidOperationException carrying up to about 4000 characters
    /// of its output.
    /// </summary>
    public async Task StartAsync(ParsedUpstream upstream, string? address, IEnumerable<string>? bootstrap, CancellationToken ct,
        bool unlimitedDnsRequestTimeout = true, bool listenForIpv6 = false)
    {
        // Called before taking the gate, because StopAsync takes the gate itself and SemaphoreSlim
        // is not reentrant. Calling it inside would deadlock.
        await StopAsync();
        await _gate.WaitAsync(ct);
        try
        {
            var listen = string.IsNullOrWhiteSpace(address) ? "127.0.0.1" : address;
            var info = new ProcessStartInfo(paths.DnsProxyExecutable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            info.ArgumentList.Add("--listen=" + listen);
            if (listenForIpv6) info.ArgumentList.Add("--listen=::1");
            info.ArgumentList.Add("--port=53");
            info.ArgumentList.Add("--upstream=" + upstream.Normalized);
            foreach (var server in (bootstrap ?? []).Distinct(StringComparer.OrdinalIgnoreCase))
                info.ArgumentList.Add("--bootstrap=" + server);
            info.ArgumentList.Add("--hosts-files=" + paths.DnsProxyHostsFile);
            info.ArgumentList.Add("--verbose");
            // A zero timeout disables dnsproxy's limit on outbound queries.
            if (unlimitedDnsRequestTimeout) info.ArgumentList.Add("--timeout=0s");

            var output = new StringBuilder();
            // RunContinuationsAsynchronously keeps StartAsync's continuation off the output reader
            // thread that calls TrySetResult.
            var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            void OnLine(string? line)
            {
                if (line is null) return;
                // The captured text only feeds the exit error, so it stops growing after about
                // 4000 characters.
                lock (output) if (output.Length < 4000) output.AppendLine(line);
                _ = _log.WriteAsync(line);
                // Any line containing "listening", in either case, ends the startup wait.
                if (line.Contains("listening", StringComparison.OrdinalIgnoreCase)) listening.TrySetResult();
                // An id is taken for every line, parsed or not, so ids increase but can skip
                // numbers.
                if (DnsProxyLogParser.TryParse(line, Interlocked.Increment(ref _queryId), upstream.Protocol, out var entry) && entry is not null)
                    QueryObserved?.Invoke(entry);
            }
            process.OutputDataReceived += (_, e) => OnLine(e.Data);
            process.ErrorDataReceived += (_, e) => OnLine(e.Data);
            process.Exited += (_, _) =>
            {
                // Completing on exit ends the startup wait at once instead of after StartupWait.
                listening.TrySetResult();
                // No event is raised for a process being stopped, nor for one already replaced by
                // a newer start.
                if (!ReferenceEquals(_stopping, process) && ReferenceEquals(_process, process)) UnexpectedExit?.Invoke();
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // This is set after Start, so an exit before this line raises no UnexpectedExit; the
            // HasExited check below reports it instead.
            _process = process;
            ListenAddress = listen;
            ListensOnIpv6 = listenForIpv6;
            await _log.WriteAsync($"DNS-прокси запущен (PID {process.Id}), адрес {listen}" + (listenForIpv6 ? " и ::1" : ""));

            // WhenAny does not throw when the delay is cancelled. The next line turns that
            // cancellation into OperationCanceledException and leaves the started process running.
            await Task.WhenAny(listening.Task, Task.Delay(StartupWait, ct));
            ct.ThrowIfCancellationRequested();
            if (process.HasExited)
            {
                _process = null;
                // The parameterless wait also waits for the redirected streams to end, so output
                // holds the last lines before it is read.
                process.WaitForExit();
                string text;
                lock (output) text = output.ToString().Trim();
                throw new InvalidOperationException($"DNS-прокси завершился с кодом {process.ExitCode}: {DiagnosticPrivacy.Clean(text)}");
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Does nothing when no proxy is running. Kill and wait failures are recorded, and the process
    /// is released anyway.
    /// </summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var process = _process;
            if (process is null) return;
            // Marked before Kill, so the Exited handler treats this exit as expected.
            _stopping = process;
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or TimeoutException)
            {
                DiagnosticWriter.Current?.Record("proxy", "stop_failed", ex.GetType().Name + ": " + ex.Message, "warning");
            }
            _process = null;
            process.Dispose();
            await _log.WriteAsync("DNS-прокси остановлен");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Ends leftover dnsproxy processes, for example from a crashed service, except the given one.
    /// Best-effort: a process that cannot be ended is recorded and skipped.
    /// </summary>
    public static void KillOrphanedDnsProxyProcesses(int? exceptProcessId = null)
    {
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception ex)
        {
            DiagnosticWriter.Current?.Record("proxy", "orphan_scan_failed", ex.GetType().Name, "warning");
            return;
        }
        foreach (var process in processes)
        {
            using (process)
            {
                try
                {
                    // Matches any process whose name starts with "dnsproxy". ProcessName throws
                    // for a process that has already ended, and the catch records that. A null
                    // exceptProcessId never equals an Id.
                    if (!process.ProcessName.StartsWith("dnsproxy", StringComparison.OrdinalIgnoreCase) || process.Id == exceptProcessId) continue;
                    process.Kill(entireProcessTree: true);
                    // Waits at most 2 s, and the kill is recorded whether or not the process has
                    // ended.
                    process.WaitForExit(2000);
                    DiagnosticWriter.Current?.Record("proxy", "orphan_killed", $"pid={process.Id}");
                }
                catch (Exception ex)
                {
                    DiagnosticWriter.Current?.Record("proxy", "orphan_kill_failed", ex.GetType().Name, "warning");
                }
            }
        }
    }
}
