using System.ServiceProcess;
using ZentaFen.Core;

namespace ZentaFen.Service;

public static class Program
{
    /// <summary>
    /// Under the Windows service manager it runs as the service; from a console the same host runs
    /// until Ctrl+C. "--watchdog PID" runs the in-process watchdog for that service process.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args is ["--watchdog", var pidText])
        {
            if (!int.TryParse(pidText, out var pid)) return 2;
            DnsWatchdog.RunWatchdog(pid);
            return 0;
        }
        var host = new ServiceHost(new ServicePaths());
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new WindowsService(host));
            return 0;
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine("ZentaFen DNS: служба запущена, Ctrl+C — остановить");
        await host.RunAsync(stop.Token);
        return 0;
    }
}

/// <summary>
/// The Windows service around ServiceHost; power events reach the coordinator's sleep handling.
/// </summary>
sealed class WindowsService : ServiceBase
{
    readonly ServiceHost _host;
    readonly CancellationTokenSource _stop = new();
    Task? _run;

    public WindowsService(ServiceHost host)
    {
        _host = host;
        ServiceName = "ZentaFenDns";
        CanHandlePowerEvent = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args) => _run = _host.RunAsync(_stop.Token);

    protected override void OnStop()
    {
        _stop.Cancel();
        _run?.Wait(TimeSpan.FromSeconds(25));
    }

    protected override void OnShutdown() => OnStop();

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        try
        {
            // The state is saved before Windows sleeps; recovery after resume, which Windows always
            // reports as ResumeAutomatic, runs in the background.
            if (powerStatus == PowerBroadcastStatus.Suspend) _host.SuspendAsync().Wait(TimeSpan.FromSeconds(10));
            else if (powerStatus == PowerBroadcastStatus.ResumeAutomatic)
                _ = _host.ResumeAsync().ContinueWith(task => DiagnosticWriter.Current?.Record("power", "resume_failed", task.Exception?.GetBaseException().Message ?? "", "warning"), TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            DiagnosticWriter.Current?.Record("power", "suspend_failed", ex.GetType().Name + ": " + ex.Message, "warning");
        }
        return true;
    }
}
