/*
 * Keeps Windows from idle sleep while enabled. A dedicated background thread requests the
 * system-required execution state, renews the request every 30 seconds, and clears it when
 * cancelled. Enable does nothing while a thread exists, and Disable or Dispose cancels that thread
 * and waits briefly for it.
 */
namespace ZentaFen.Service;

internal sealed class SleepInhibitor : IDisposable
{
    [Flags]
    private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        Continuous = 0x80000000
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    private Thread? _thread;
    private CancellationTokenSource? _cts;

    public void Enable()
    {
        if (_thread is not null) return;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _thread = new Thread(() =>
        {
            // Execution state belongs to the calling thread, so the same thread sets, renews and
            // clears it.
            SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.Continuous);
            while (!token.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
            {
                // Periodically refresh the request
                SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.Continuous);
            }
            // Clear on exit
            SetThreadExecutionState(ExecutionState.Continuous);
        })
        {
            IsBackground = true,
            Name = "ZentaFen sleep inhibitor"
        };
        _thread.Start();
    }

    public void Disable()
    {
        _cts?.Cancel();
        // The join waits at most two seconds. The fields are reset either way, so a later Enable
        // starts a new thread.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _cts?.Dispose();
        _cts = null;
        _thread = null;
    }

    public void Dispose()
    {
        Disable();
    }
}
