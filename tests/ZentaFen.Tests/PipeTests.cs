using ZentaFen.Core;
using ZentaFen.Service;

namespace ZentaFen.Tests;

public class BackendPipeTests
{
    [Fact]
    public async Task The_core_client_drives_the_service_pipe_end_to_end()
    {
        await using var rig = new CoordinatorRig();
        using var stop = new CancellationTokenSource();
        var server = new BackendPipeServer(rig.Coordinator).RunAsync(stop.Token);
        var client = new PipeDnsBackend();

        var status = await client.SendAsync(new BackendRequest());
        // 42 is sent, yet 100 is expected back below, while AutoConnect false is kept.
        await client.SendAsync(new BackendRequest { Command = "updatesettings", Settings = new AppSettings { AutoConnect = false, MaxQueryEntries = 42 } });
        var settings = await client.SendAsync(new BackendRequest { Command = "settings" });
        var unknown = await client.SendAsync(new BackendRequest { Command = "reboot" });
        var empty = await client.SendAsync(new BackendRequest { Command = "connect", Address = " " });
        // The server is stopped only after every request, so all of them above reached a live
        // pipe.
        stop.Cancel();
        await server;

        Assert.Equal((true, ConnectionState.Disconnected, "Не подключено"), (status.Success, status.Status.State, status.Status.StatusText));
        Assert.Equal((false, 100), (settings.Settings!.AutoConnect, settings.Settings.MaxQueryEntries));
        Assert.Equal((false, "Неизвестная команда службы"), (unknown.Success, unknown.Error));
        Assert.Equal("Введите DNS-адрес", empty.Error);
        // With the server gone, a 300 ms limit must end in a TimeoutException rather than a hang.
        await Assert.ThrowsAsync<TimeoutException>(() => client.SendAsync(new BackendRequest(), 300));
    }
}
