using System.Net.NetworkInformation;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Joins the service's parts: diagnostics, the coordinator with its adapters, probes and proxy,
/// the pipe, the health monitor and network changes, until the token stops them.
/// </summary>
public sealed class ServiceHost(ServicePaths paths)
{
    ConnectionCoordinator? _coordinator;
    CancellationToken _stopping;

    public async Task RunAsync(CancellationToken ct)
    {
        var diagnostics = new DiagnosticWriter(Path.Combine(paths.Root, "diagnostics"));
        DiagnosticWriter.Current = diagnostics;
        var coordinator = new ConnectionCoordinator(paths, new AdapterManager(), new DnsProbe(), new DnsProxyManager(paths));
        var topology = NetworkTopology.Capture();
        var gate = new SemaphoreSlim(1, 1);
        // Windows raises these for every address or availability change; only a change of the
        // network's signature is a new network for the coordinator.
        async void Changed(object? sender, EventArgs e)
        {
            try
            {
                await gate.WaitAsync(ct);
                try
                {
                    var current = NetworkTopology.Capture();
                    if (current == topology) return;
                    topology = current;
                    await coordinator.OnNetworkChangedAsync(ct);
                }
                finally { gate.Release(); }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DiagnosticWriter.Current?.Record("network", "change_failed", ex.GetType().Name + ": " + ex.Message, "warning");
            }
            catch (OperationCanceledException) { }
        }
        NetworkChange.NetworkAddressChanged += Changed;
        NetworkChange.NetworkAvailabilityChanged += Changed;
        try
        {
            await coordinator.InitializeAsync(ct);
            (_coordinator, _stopping) = (coordinator, ct);
            await Task.WhenAll(new BackendPipeServer(coordinator).RunAsync(ct), coordinator.MonitorHealthAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            NetworkChange.NetworkAddressChanged -= Changed;
            NetworkChange.NetworkAvailabilityChanged -= Changed;
            _coordinator = null;
            await coordinator.DisposeAsync();
            // Disposed last: its "running" marker tells the next start that this one ended cleanly.
            await diagnostics.DisposeAsync();
            DiagnosticWriter.Current = null;
        }
    }

    public Task SuspendAsync() => _coordinator?.OnSuspendAsync(_stopping) ?? Task.CompletedTask;

    public Task ResumeAsync() => _coordinator?.OnResumeAsync(_stopping) ?? Task.CompletedTask;
}
