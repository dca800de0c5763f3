#:project ../ZentaFen.Core/ZentaFen.Core.csproj
#:property PublishAot=false
// How the desktop window uses the Core library: sign in by e-mail, refresh the account, then start
// the connection through the service's pipe and show its state.
// dotnet run examples/desktop.cs -- http://127.0.0.1:5080/api/v1/mobile/ user@example.com [DNS-адрес]
using System.Net.NetworkInformation;
using ZentaFen.Core;

// With fewer than two arguments, only usage is printed, and the exit code is 2.
if (args.Length < 2)
{
    Console.WriteLine("Использование: desktop.cs АДРЕС_API ПОЧТА [DNS-адрес]");
    return 2;
}
// The optional third argument is used only when no account configuration was fetched.
var manualAddress = args.Length > 2 ? args[2] : null;
var store = new SecureSessionStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaFen DNS", "example-session"));
var api = new AccountApi(new HttpClient { BaseAddress = new Uri(args[0]) }, store);
await api.InitializeAsync();
DeviceConfiguration? configuration = null;
try
{
    // Sign-in by e-mail code happens only when no session is stored.
    if (!api.HasSession)
    {
        Console.WriteLine((await api.RequestEmailCodeAsync(args[1], default)).Message);
        Console.Write("Код из письма: ");
        await api.VerifyEmailCodeAsync(args[1], Console.ReadLine() ?? "", Environment.MachineName, default);
    }
    var snapshot = await new AccountRepository(api).RefreshAsync(register: true, default);
    configuration = snapshot.Configuration;
    Console.WriteLine($"Аккаунт: {snapshot.Account.Name}; подписка: {snapshot.Account.Subscription.Name}; можно подключаться: {snapshot.Account.CanConnect}");
    if (!snapshot.Account.CanConnect) Console.WriteLine(AccountMessages.Explain("subscription_inactive"));
    if (snapshot.ReplacementRequired) Console.WriteLine(AccountMessages.Explain("device_limit_reached"));
}
catch (AccountApiException error)
{
    // An account error leaves configuration null, so the start below falls back to the manual
    // address, or to no target.
    Console.WriteLine(AccountMessages.Explain(error.Code));
}

var backend = new PipeDnsBackend();
await using (var startup = new ConnectionStartup(backend,
    _ => Task.FromResult(configuration is not null ? new ConnectionTarget(configuration.DohUrl, "account")
        : manualAddress is not null ? new ConnectionTarget(manualAddress, "manual") : null),
    NetworkInterface.GetIsNetworkAvailable))
{
    startup.Start(userInitiated: true);
    // The first answer past the access check is shown; the window would keep watching the status.
    for (var i = 0; i < 100 && startup.Status is { Pending: true, Message: "Проверяем доступ" }; i++) await Task.Delay(100);
    // An empty status message is shown as connected.
    Console.WriteLine("Запуск: " + (startup.Status.Message is "" ? "подключено" : startup.Status.Message));
    await startup.StopAsync();
}
var status = await backend.SendAsync(new BackendRequest { Command = "status" });
var view = ConnectionPresentation.From(status.Status, NetworkInterface.GetIsNetworkAvailable());
Console.WriteLine($"Служба: {view.Title} {view.NetworkNotice} (ошибка: {status.Status.Error ?? "нет"})");
Console.WriteLine($"Журнал запросов: {(await backend.SendAsync(new BackendRequest { Command = "logs" })).Queries?.Count ?? 0} записей");
Console.WriteLine("Отключение: " + (await backend.SendAsync(new BackendRequest { Command = "disconnect" }, 120000)).Status.StatusText);
return 0;
