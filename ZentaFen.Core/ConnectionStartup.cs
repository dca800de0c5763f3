/*
 * Runs automatic connection at startup. Each Start cancels the previous attempt and begins a
 * background run that reads backend settings, resolves a target, sends a connect request and
 * retries with doubling backoff until it connects, meets a final failure or is cancelled. A shared
 * gate lets only one run work at a time, so a new run waits until the cancelled one releases it.
 * Only the run whose token source is still current may replace Status, under the lock, and a
 * network-wake signal cuts a retry wait short.
 */
namespace ZentaFen.Core;

public sealed class ConnectionStartup : IAsyncDisposable
{
    private readonly IDnsBackend _backend;
    private readonly Func<CancellationToken, Task<ConnectionTarget?>> _resolve;
    private readonly Func<bool> _networkAvailable;
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds at most one wake signal, consumed by the next retry wait.
    /// </summary>
    private readonly SemaphoreSlim _networkWake = new(0, 1);
    /// <summary>
    /// Started runs, pruned of finished ones on each Start, so StopAsync and DisposeAsync can await
    /// every run still working.
    /// </summary>
    private readonly List<Task> _runs = [];
    private CancellationTokenSource? _attempt;
    private bool _disposed;

    public ConnectionStartup(
        IDnsBackend backend,
        Func<CancellationToken, Task<ConnectionTarget?>> resolve,
        Func<bool> networkAvailable,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _backend = backend;
        _resolve = resolve;
        _networkAvailable = networkAvailable;
        _delay = delay;
        Status = new StartupStatus(false, "");
    }

    public StartupStatus Status { get; private set; }

    public void Start(bool userInitiated = false)
    {
        CancellationTokenSource source;
        lock (_sync)
        {
            if (_disposed) return;
            // Cancelling the old source makes its run leave the loop or its gate wait; the new run
            // then waits on the gate until the old one releases it.
            _attempt?.Cancel();
            source = new CancellationTokenSource();
            _attempt = source;
            Status = new StartupStatus(true, "Проверяем доступ");
            _runs.RemoveAll(t => t.IsCompleted);
            _runs.Add(Task.Run(() => RunAsync(source, userInitiated)));
        }
    }

    // Вызывается при появлении сети, чтобы прервать ожидание повтора.
    public void NotifyNetworkAvailable()
    {
        lock (_sync)
        {
            // Only a pending attempt is woken, and a signal already waiting is not released again,
            // since SemaphoreSlim throws when released past its maximum of one.
            if (!_disposed && Status.Pending && _networkWake.CurrentCount == 0)
            {
                _networkWake.Release();
            }
        }
    }

    // Таймер повтора прерывается событием сети, чтобы переподключение после возврата интернета
    // не ждало остаток бэкоффа.
    private async Task WaitRetryAsync(TimeSpan duration, CancellationToken ct)
    {
        using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task timer = (_delay ?? Task.Delay)(duration, wait.Token);
        Task network = _networkWake.WaitAsync(wait.Token);
        // Whichever of the delay or the wake signal finishes first ends the wait; awaiting it
        // rethrows its cancellation.
        Task ready = await Task.WhenAny(timer, network);
        try { await ready; }
        finally
        {
            // The losing task is cancelled and awaited so no delay or semaphore wait outlives this
            // call; its cancellation is swallowed only because this method requested it.
            wait.Cancel();
            try { await (ReferenceEquals(ready, timer) ? network : timer); }
            catch (OperationCanceledException) when (wait.IsCancellationRequested) { }
        }
        ct.ThrowIfCancellationRequested();
    }

    public void Stop()
    {
        lock (_sync)
        {
            _attempt?.Cancel();
            _attempt = null;
            Status = new StartupStatus(false, "");
        }
    }

    public async Task StopAsync()
    {
        Task[] values;
        lock (_sync)
        {
            // Monitor locks are reentrant, so Stop can run inside this lock, and copying the list
            // here keeps Start from changing it meanwhile.
            Stop();
            values = [.. _runs];
        }
        await Task.WhenAll(values);
    }

    private void Publish(CancellationTokenSource source, bool pending, string message)
    {
        lock (_sync)
        {
            // A run replaced or cancelled by Start or Stop must not overwrite the newer status.
            if (!ReferenceEquals(_attempt, source) || source.IsCancellationRequested) return;
            Status = new StartupStatus(pending, message);
        }
    }

    private async Task RunAsync(CancellationTokenSource source, bool userInitiated)
    {
        CancellationToken token = source.Token;
        var gateHeld = false;
        try
        {
            // gateHeld makes the finally release only a gate this run acquired, not one it was
            // cancelled while waiting for.
            await _gate.WaitAsync(token);
            gateHeld = true;
            var backoff = 1;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    BackendResponse settings = await _backend.SendAsync(
                        new BackendRequest { Command = "settings" },
                        5000,
                        token);
                    // A start not made by the user ends quietly when settings load and
                    // auto-connect is explicitly false; missing settings do not count as false.
                    if (!userInitiated && settings.Success && settings.Settings?.AutoConnect == false)
                    {
                        Publish(source, false, "");
                        return;
                    }
                    if (!settings.Success)
                    {
                        throw new IOException(settings.Error ?? "Настройки недоступны");
                    }
                    // Without network, unless settings set DisconnectOnPoorNetwork to false, no
                    // connect is sent: the loop publishes a waiting status and retries.
                    if (!_networkAvailable() && (settings.Settings?.DisconnectOnPoorNetwork ?? true))
                    {
                        Publish(source, true, "Нет сети — ожидаем подключение");
                    }
                    else
                    {
                        Publish(source, true, "Проверяем доступ");
                        ConnectionTarget? target = await _resolve(token);
                        token.ThrowIfCancellationRequested();
                        if (target is null)
                        {
                            Publish(source, false, "Для автоподключения войдите или сохраните ручную конфигурацию");
                            return;
                        }
                        BackendResponse response = await _backend.SendAsync(
                            new BackendRequest
                            {
                                Command = "connect",
                                Address = target.Address,
                                ConfigurationSource = target.Source,
                            },
                            120000,
                            token);
                        token.ThrowIfCancellationRequested();
                        if (response.Success && response.Status?.State == ConnectionState.Connected)
                        {
                            Publish(source, false, "");
                            return;
                        }
                        if (response.Status?.State == ConnectionState.RestoreFailed)
                        {
                            Publish(source, false, "Не удалось восстановить DNS. Откройте диагностику");
                            return;
                        }
                        Publish(source, true, response.Error ?? "Переподключение");
                    }
                }
                catch (AccountApiException exception) when (
                    exception.Status is 401 or 403 || exception.Code is "device_limit_reached")
                {
                    Publish(source, false, AccountMessages.Explain(exception.Code));
                    return;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    // Cancellation by this run's token was rethrown above; any other exception,
                    // including the IOException for failed settings, is recorded by type name and
                    // retried.
                    Publish(source, true, "Не удалось подключиться — повторим автоматически");
                    DiagnosticWriter.Current?.Record("startup", "retry", exception.GetType().Name);
                }
                await WaitRetryAsync(TimeSpan.FromSeconds(backoff), token);
                // Waits run 1, 2, 4, 8, 16, 32 seconds, then 60 seconds each time.
                backoff = Math.Min(backoff * 2, 60);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Reached by exceptions outside the inner try, such as from the retry delay; the
            // message passes through DiagnosticPrivacy.Clean first.
            Publish(source, false, "Ошибка запуска: " + DiagnosticPrivacy.Clean(exception.Message));
        }
        finally
        {
            if (gateHeld) _gate.Release();
            lock (_sync)
            {
                // Clears the current attempt only if Start has not replaced it, then disposes the
                // source Start created for this run.
                if (ReferenceEquals(_attempt, source)) _attempt = null;
            }
            source.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] values;
        lock (_sync)
        {
            // Later Start and NotifyNetworkAvailable calls do nothing once this is set; the
            // semaphores are disposed only after every run has finished.
            _disposed = true;
            Stop();
            values = [.. _runs];
        }
        await Task.WhenAll(values);
        _gate.Dispose();
        _networkWake.Dispose();
    }
}
