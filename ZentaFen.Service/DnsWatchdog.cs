/*
 * Provides crash recovery for DNS settings. Start creates a session-local manual-reset event named
 * after the service PID, then launches a hidden PowerShell script that waits for that process to
 * exit. On a normal shutdown the service calls SignalCleanDisconnect, which sets the event, and
 * the watcher sees it after the exit and quits without changing anything. If the event is not set,
 * the script restores adapter DNS from the saved state file, or falls back to resetting
 * loopback-style DNS to DHCP, and RunWatchdog with EmergencyRestoreDns does the same in-process.
 * Either path then stops dnsproxy processes, removes the DoH firewall rules and browser policies,
 * clears the stored snapshots and appends a line to Recovery.log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Внешний watchdog-процесс ZentaFen DNS: восстанавливает DNS-настройки при аварийном завершении сервиса.
///
/// Зачем нужен: пользователи могут принудительно завершить основной процесс сервиса через диспетчер задач
/// или `taskkill`, либо процесс может аварийно упасть. В этих случаях в `finally` не передаётся управление,
/// и адаптеры остаются настроенными на уже не существующий локальный резолвер.
///
/// Watchdog — независимый фоновый процесс `powershell` с флагом `CREATE_NO_WINDOW`. Он ожидает завершения
/// указанного PID (`WaitForExit`), и, если сервис не сообщил о чистом отключении, самостоятельно восстанавливает
/// DNS-настройки адаптеров Windows по сохранённому файлу состояния (`%ProgramData%\ZentaFen DNS\state\service-state.json`),
/// завершает процессы `dnsproxy`, снимает Firewall-правила и браузерные DoH-политики.
/// </summary>
public static class DnsWatchdog
{
    /// <summary>
    /// Must match the literal prefix inside the watchdog script, which opens
    /// 'Local\ZentaFenDns.CleanDisconnect_' + $ParentPid. The "Local\" namespace limits the name to
    /// the current session.
    /// </summary>
    public const string CleanDisconnectEventPrefix = "Local\\ZentaFenDns.CleanDisconnect_";

    /// <summary>
    /// Kept for the life of the process so the named event exists while the service runs. The
    /// script opens the event by name before waiting, and the kernel object disappears once its
    /// last handle closes. Start creates it once and reuses it on later calls.
    /// </summary>
    private static EventWaitHandle? _cleanDisconnectEvent;

    /// <summary>PID последнего поднятого watchdog-процесса (0, если ни разу не поднимался).</summary>
    private static int _watchdogPid;

    /// <summary>
    /// This is a raw string literal, so the braces are not interpolation; {{DNS_RESTORATION}} is
    /// replaced textually in Start. The fallback block reads $restoreErrors, so the inserted body
    /// must define it. The event is opened before the wait, since it is destroyed with the last open
    /// handle and the parent's closes when it exits. The 250 ms sleep after the parent exits gives
    /// a last clean signal time to land before the event is checked. The fallback resets only
    /// adapters that are up, are not VPN or tunnel adapters, and whose DNS is loopback, one of the
    /// listed prefixes, the managed address, or an address of this machine.
    /// </summary>
    private const string WatchdogScriptTemplate = """
[CmdletBinding()]
param([int]$ParentPid)
$ErrorActionPreference = 'SilentlyContinue'

$parent = $null
try { if ($ParentPid -gt 0) { $parent = [System.Diagnostics.Process]::GetProcessById($ParentPid) } } catch { }
try { $evt = [System.Threading.EventWaitHandle]::OpenExisting('Local\ZentaFenDns.CleanDisconnect_' + $ParentPid) } catch { }
if ($parent) { $parent.WaitForExit(); Start-Sleep -Milliseconds 250 }
$isClean = $false
try { if ($evt -and $evt.WaitOne(0)) { $isClean = $true } } catch { }
if ($isClean) { exit 0 }

$statePath = Join-Path $env:ProgramData 'ZentaFen DNS\state\service-state.json'
$state = $null
try { if (Test-Path $statePath) { $state = (Get-Content $statePath -Raw -ErrorAction Stop) | ConvertFrom-Json -ErrorAction Stop } } catch { }
$snapshots = if ($state) { @($state.adapterSnapshots) } else { @() }
$managedDns = if ($state) { $state.localDnsAddress } else { $null }
{{DNS_RESTORATION}}
if ($snapshots.Count -eq 0 -or $restoreErrors.Count -gt 0) {
    $localIps = @(Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue | ForEach-Object { $_.IPAddress })
    foreach ($adapter in @(Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Up' })) {
        $desc = (($adapter.Name + ' ' + $adapter.InterfaceDescription).ToLowerInvariant())
        if ($desc -match 'vpn|wintun|wireguard|tap') { continue }
        $v4 = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue
        if ($v4 -and ($v4.ServerAddresses | Where-Object { $_ -match '^(127\.|10\.255\.255\.|169\.254\.)' -or ($managedDns -and $_ -eq $managedDns) -or ($localIps -contains $_) })) {
            try { Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ResetServerAddresses -ErrorAction Stop }
            catch { netsh interface ipv4 set dnsservers name=$($adapter.ifIndex) source=dhcp 2>$null | Out-Null }
        }
        $v6 = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv6 -ErrorAction SilentlyContinue
        if ($v6 -and ($v6.ServerAddresses | Where-Object { $_ -eq '::1' -or $_ -eq '0:0:0:0:0:0:0:1' })) {
            try { Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv6 -ResetServerAddresses -ErrorAction Stop }
            catch { netsh interface ipv6 set dnsservers name=$($adapter.ifIndex) source=dhcp 2>$null | Out-Null }
        }
    }
    Clear-DnsClientCache -ErrorAction SilentlyContinue
}

try { Get-Process -Name 'dnsproxy*' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue } catch { }
ipconfig /flushdns 2>$null
netsh advfirewall firewall delete rule name='ZentaFen_DoH_Block' 2>$null
netsh advfirewall firewall delete rule name='ZentaFen_DoH_UDP_Block' 2>$null
try {
    foreach ($p in @('Google\Chrome','Microsoft\Edge','YandexBrowser','Yandex\YandexBrowser','BraveSoftware\Brave','BraveSoftware\Brave-Browser','Opera Software')) { Remove-ItemProperty -Path ('HKCU:\SOFTWARE\Policies\' + $p) -Name 'DnsOverHttpsMode' -ErrorAction SilentlyContinue }
    Remove-ItemProperty -Path 'HKCU:\SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS' -Name 'Enabled' -ErrorAction SilentlyContinue
} catch { }
try { if ($state) { $state.wasConnected = $false; $state.localDnsAddress = $null; $state.adapterSnapshots = @(); $state | ConvertTo-Json -Depth 8 | Set-Content $statePath -Force } } catch { }
try { $logDir = Join-Path $env:ProgramData 'ZentaFen DNS\logs'; if (-not (Test-Path $logDir)) { New-Item -ItemType Directory -Path $logDir -Force | Out-Null }; $stamp = (Get-Date).ToString('yyyy-MM-dd HH:mm:ss.fff'); Add-Content -Path (Join-Path $logDir 'Recovery.log') -Value ($stamp + ' [Watchdog] Аварийное завершение ZentaFen DNS (PID ' + $ParentPid + '). Исходные DNS-настройки адаптеров восстановлены.') } catch { }
exit 0

""";

    /// <summary>
    /// Очищает глобальный системный кэш Windows DNS Client (<c>dnsapi.dll</c>), чтобы немедленно скинуть
    /// старые адреса.
    /// </summary>
    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern int DnsFlushResolverCache();

    /// <summary>
    /// For example, PID 4120 gives "Local\ZentaFenDns.CleanDisconnect_4120".
    /// </summary>
    public static string GetEventName(int parentPid)
    {
        return CleanDisconnectEventPrefix + parentPid.ToString();
    }

    public static void Start(int parentPid)
    {
        try
        {
            var eventName = GetEventName(parentPid);
            // The event is created before the script is launched because the script only opens an
            // existing event. Without one, the script would treat any exit as a crash.
            if (_cleanDisconnectEvent == null)
            {
                _cleanDisconnectEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
            }
            // A manual-reset event stays signalled until it is reset. Without this, a clean signal
            // from an earlier session would make a later crash look clean.
            _cleanDisconnectEvent.Reset();

            // Only one watcher runs at a time, so nothing new is started while the last launched
            // process is still running. GetProcessById throws when that PID is gone, and the empty
            // catch then falls through to a fresh launch.
            if (_watchdogPid > 0)
            {
                try
                {
                    if (!Process.GetProcessById(_watchdogPid).HasExited)
                    {
                        return;
                    }
                }
                catch
                {
                }
            }

            var paths = new ServicePaths(null);
            var binDir = Path.Combine(paths.Root, "bin");
            Directory.CreateDirectory(binDir);
            var scriptPath = Path.Combine(binDir, "zentafen-watchdog.ps1");
            // The script is rewritten on every launch, with the shared restoration body spliced
            // into the placeholder. The UTF-8 BOM matters because Windows PowerShell reads
            // BOM-less script files in the ANSI code page, which would garble the Cyrillic log
            // text.
            File.WriteAllText(scriptPath, WatchdogScriptTemplate.Replace("{{DNS_RESTORATION}}", DnsRestoration.Body), new UTF8Encoding(true));

            // -ParentPid feeds the script's param block, and the working directory is the bin
            // folder that holds the script.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"{scriptPath}\" -ParentPid {parentPid}",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = binDir
            });
            // Process.Start can return null, in which case _watchdogPid keeps its old value. The
            // next Start then launches again if that PID is not alive.
            if (process != null)
            {
                _watchdogPid = process.Id;
            }
        }
        catch (Exception ex)
        {
            // Failures are recorded as an incident instead of thrown, so the caller carries on
            // without a watcher.
            DiagnosticWriter.Current?.Incident("watchdog_start_failed", ex.ToString());
        }
    }

    /// <summary>
    /// Sets the event to mark this exit as clean. It uses the held handle when this process created
    /// the event; otherwise it looks the event up by the given PID, or this process's own, and sets
    /// it only if it already exists. Every error is swallowed, so a missing event simply means no
    /// signal.
    /// </summary>
    public static void SignalCleanDisconnect(int? pid = null)
    {
        try
        {
            if (_cleanDisconnectEvent != null)
            {
                _cleanDisconnectEvent.Set();
            }
            else if (EventWaitHandle.TryOpenExisting(GetEventName(pid ?? Environment.ProcessId), out var existing))
            {
                using (existing)
                {
                    existing.Set();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// In-process counterpart of the script's wait: it blocks until the clean event is set or the
    /// parent exits, then decides whether to restore.
    /// </summary>
    public static void RunWatchdog(int parentPid)
    {
        var eventName = GetEventName(parentPid);
        EventWaitHandle? cleanEvent = null;
        try
        {
            // Creates the event, or opens it if the service already made one with this name. On
            // failure the method continues without it, and any exit then counts as a crash.
            cleanEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
        }
        catch
        {
        }

        Process parent;
        try
        {
            // GetProcessById throws if the PID no longer exists, which means the parent is already
            // gone. In that case only an event that is already set prevents recovery.
            parent = Process.GetProcessById(parentPid);
        }
        catch
        {
            if (cleanEvent != null && cleanEvent.WaitOne(0))
            {
                return;
            }
            EmergencyRestoreDns(parentPid);
            return;
        }

        try
        {
            using (cleanEvent)
            using (parent)
            {
                // Without the event only the parent's exit can end the wait.
                var cleanTask = cleanEvent is null ? Task.Delay(Timeout.Infinite) : Task.Run(() => cleanEvent.WaitOne());
                var exitTask = parent.WaitForExitAsync();
                // WaitAny returns 0 when the event task finishes first, and the event is rechecked
                // without waiting before returning.
                if (Task.WaitAny(cleanTask, exitTask) == 0 && cleanEvent != null && cleanEvent.WaitOne(0))
                {
                    return;
                }
                // When the parent exits first, a signal sent just before the exit may still be
                // landing, so the event gets up to 100 ms. This matches the script's 250 ms sleep.
                if (cleanEvent != null && cleanEvent.WaitOne(100))
                {
                    return;
                }
                EmergencyRestoreDns(parentPid);
            }
        }
        catch
        {
            // Any failure in the wait itself is treated as a crash, so the code leans towards
            // restoring DNS.
            try
            {
                EmergencyRestoreDns(parentPid);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Undoes the service's system changes after an unclean exit. Each step has its own catch so
    /// one failure does not stop the rest, and parentPid only changes the wording of the log line.
    /// </summary>
    public static void EmergencyRestoreDns(int? parentPid = null)
    {
        var paths = new ServicePaths(null);
        var snapshots = new List<AdapterDnsSnapshot>();
        try
        {
            if (File.Exists(paths.StateFile))
            {
                // A missing, unreadable or malformed state file leaves the list empty, which sends
                // control to the DHCP fallback below.
                var state = JsonSerializer.Deserialize<ServicePersistentState>(File.ReadAllText(paths.StateFile), ClientJson.Options);
                if (state != null && state.AdapterSnapshots != null)
                {
                    snapshots = state.AdapterSnapshots;
                }
            }
        }
        catch
        {
        }

        // Exact restoration is tried first. The fallback runs when there are no snapshots, or when
        // the restore script reports an error, times out or cannot start.
        if (!(snapshots.Count > 0 && TryRestoreSnapshots(snapshots)))
        {
            TryResetLoopbackAdaptersToDhcp();
            TryLogRecovery("Точное восстановление снимков DNS не выполнено; зависшие локальные DNS-адреса сброшены на автоматический DHCP");
        }

        try
        {
            DnsProxyManager.KillOrphanedDnsProxyProcesses(null);
        }
        catch
        {
        }
        try
        {
            // The resolver cache is cleared through the API here and again at the end, on either
            // side of the firewall, policy and flush steps.
            DnsFlushResolverCache();
        }
        catch
        {
        }
        RunProcessQuiet("ipconfig.exe", "/flushdns");
        try
        {
            ConnectionFlusher.DisableDoHBlock();
        }
        catch
        {
        }
        try
        {
            BrowserDohPolicyManager.RemovePolicies();
        }
        catch
        {
        }
        try
        {
            ConnectionFlusher.FlushDnsAndCaches();
        }
        catch
        {
        }
        try
        {
            DnsFlushResolverCache();
        }
        catch
        {
        }

        try
        {
            // The state file is read again rather than reusing the first read. Its connection
            // fields and snapshots are cleared so a later recovery does not reapply them, and
            // other fields are written back as read.
            if (File.Exists(paths.StateFile))
            {
                var state = JsonSerializer.Deserialize<ServicePersistentState>(File.ReadAllText(paths.StateFile), ClientJson.Options);
                if (state != null)
                {
                    state.WasConnected = false;
                    state.LocalDnsAddress = null;
                    state.AdapterSnapshots = new List<AdapterDnsSnapshot>();
                    File.WriteAllText(paths.StateFile, JsonSerializer.Serialize(state, ClientJson.Options));
                }
            }
        }
        catch
        {
        }

        try
        {
            Directory.CreateDirectory(paths.Logs);
            var logPath = Path.Combine(paths.Logs, "Recovery.log");
            var subject = parentPid.HasValue ? $"процесса PID {parentPid.Value}" : "процесса ZentaFen DNS";
            // For PID 4120 the subject reads "процесса PID 4120"; without a PID a generic process
            // name is used.
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [Watchdog] Обнаружено аварийное завершение {subject} (снятие задачи в Диспетчере задач / сбой). Исходные DNS-настройки адаптеров восстановлены.{Environment.NewLine}";
            File.AppendAllText(logPath, line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends one timestamped line to Recovery.log, ignoring all errors so logging never
    /// interrupts recovery.
    /// </summary>
    private static void TryLogRecovery(string message)
    {
        try
        {
            var paths = new ServicePaths(null);
            Directory.CreateDirectory(paths.Logs);
            File.AppendAllText(Path.Combine(paths.Logs, "Recovery.log"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [Watchdog] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static bool TryRestoreSnapshots(List<AdapterDnsSnapshot> snapshots)
    {
        try
        {
            // The appended line makes the script exit with code 2 when the restoration body
            // recorded any error, so the exit code alone shows success. For example, one failed
            // adapter gives exit 2 and this method returns false.
            var script = DnsRestoration.CreateScript(snapshots, null, false) + "\nif($restoreErrors.Count -gt 0) { exit 2 }";
            // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode, and
            // encoding also avoids quoting the script on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            using var process = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (process == null)
            {
                return false;
            }

            // Both streams are drained asynchronously before waiting, so a full output pipe cannot
            // block the child and make it look hung.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // After 20 s the process tree is killed and the restore counts as failed, which
            // triggers the fallback.
            if (!process.WaitForExit(20000))
            {
                try
                {
                    process.Kill(true);
                    process.WaitForExit(3000);
                }
                catch
                {
                }
                return false;
            }

            Task.WhenAll(stdoutTask, stderrTask).GetAwaiter().GetResult();
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static void TryResetLoopbackAdaptersToDhcp()
    {
        try
        {
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("""
$ErrorActionPreference = 'SilentlyContinue'
$localIps = @(Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue | ForEach-Object { $_.IPAddress })
foreach ($adapter in @(Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Up' })) {
    $desc = (($adapter.Name + ' ' + $adapter.InterfaceDescription).ToLowerInvariant())
    if ($desc -match 'vpn|wintun|wireguard|tap') { continue }
    $v4 = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue
    if ($v4 -and ($v4.ServerAddresses | Where-Object { $_ -match '^(127\.|10\.255\.255\.|169\.254\.)' -or ($localIps -contains $_) })) {
        try { Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ResetServerAddresses -ErrorAction Stop }
        catch { netsh interface ipv4 set dnsservers name=$($adapter.ifIndex) source=dhcp 2>$null | Out-Null }
    }
    $v6 = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv6 -ErrorAction SilentlyContinue
    if ($v6 -and ($v6.ServerAddresses | Where-Object { $_ -eq '::1' -or $_ -eq '0:0:0:0:0:0:0:1' })) {
        try { Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv6 -ResetServerAddresses -ErrorAction Stop }
        catch { netsh interface ipv6 set dnsservers name=$($adapter.ifIndex) source=dhcp 2>$null | Out-Null }
    }
}
Clear-DnsClientCache -ErrorAction SilentlyContinue
"""));
            var startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded);
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (var process = Process.Start(startInfo))
            {
                // Waits up to 15 s, then kills the process tree; the outcome is not checked
                // because this is the last resort.
                if (process != null && !process.WaitForExit(15000))
                {
                    try
                    {
                        process.Kill(true);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs a command with no window and waits up to 3 s. A process still running after that is
    /// left alone, and start errors are ignored.
    /// </summary>
    private static void RunProcessQuiet(string fileName, string arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (var process = Process.Start(startInfo))
            {
                process?.WaitForExit(3000);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Pairs a success flag with an optional error message that defaults to null.
/// </summary>
public sealed record DnsAdapterVerification(bool Success, string? Error = null);
