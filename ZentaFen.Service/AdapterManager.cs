/*
 * Manages the DNS settings of the Windows network adapters and two Windows services. It picks a
 * listen address, captures each active adapter's DNS state, points adapters at a local resolver,
 * verifies and restores that state, resets stale loopback-style DNS, flushes the resolver cache,
 * and finds port-53 owners and active VPN adapters. Most operations first try in-process reads
 * (System.Net.NetworkInformation, the registry, native helper classes) and fall back to generated
 * PowerShell scripts run through PowerShellRunner, whose text or JSON output is parsed here.
 * Snapshots from CaptureActiveAsync feed the assign, verify and restore methods, where
 * ResolveAdapter finds each adapter again inside the script. The only instance state is the flag
 * that enables the native paths.
 */
using ZentaFen.Core;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;
namespace ZentaFen.Service;
/// <summary>
/// useNativeReads defaults to true. When it is false, capture, assignment and verification go
/// straight to their PowerShell scripts. Listen-address lookup, flushing and VPN detection still
/// use the in-process APIs either way.
/// </summary>
public sealed class AdapterManager(bool useNativeReads = true):IAdapterManager
{
    /// <summary>
    /// Read by CaptureActiveAsync, both assign methods and VerifyManagedDnsAsync. It is never
    /// changed after construction.
    /// </summary>
    private readonly bool _useNativeReads = useNativeReads;
    /// <summary>
    /// Compared against NetworkInterface.NetworkInterfaceType in IsActiveVpnAdapter, alongside the
    /// Tunnel type.
    /// </summary>
    private const NetworkInterfaceType PropVirtualInterfaceType = (NetworkInterfaceType)53;
    /// <summary>
    /// Returns a Win32 BOOL. FlushCacheAsync treats a nonzero result as success. Every other caller
    /// ignores both the result and any exception.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dnsapi.dll")]
    private static extern int DnsFlushResolverCache();
    /// <summary>
    /// Matched as plain substrings, so short entries such as "tap", "tun" or "direct" also exclude
    /// any adapter whose name or description merely contains those letters.
    /// </summary>
    private static readonly string[] ExcludedAdapterPatterns = ["virtual","pseudo","vpn","radmin","hamachi","tailscale","zerotier","wintun","wireguard","tap","tun","openvpn","xray","vethernet","hyper-v","vmware","virtualbox","multiplexor","bluetooth","p2p","direct"];
    /// <summary>
    /// Returns true as soon as any pattern occurs in either the name or the description, ignoring
    /// case. An adapter with both strings empty is never excluded.
    /// </summary>
    private static bool IsExcludedAdapter(string name, string description)
    {
        foreach (var keyword in ExcludedAdapterPatterns)
        {
            if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                description.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
/// <summary>
/// First walks the in-process interface list and returns the IPv4 address of the first suitable
/// adapter. If that yields nothing, or throws (the exception is swallowed), a PowerShell script
/// sorts the IPv4 default routes by route metric plus interface metric. The script prefers an up
/// hardware adapter that is not excluded, otherwise takes the first route, and returns that
/// interface's first non-link-local IPv4 address. The script throws when there is no route or no
/// address. Its output is trimmed before returning.
/// </summary>
public async Task<string> GetListenAddressAsync(CancellationToken ct)
{
    // Попытка 1: системный API — без PowerShell
    try
    {
        // Keeps only up, non-loopback, non-tunnel, non-excluded adapters that have an IPv4 gateway
        // other than 0.0.0.0. OrderByDescending on a bool puts true first, so Ethernet and Wi-Fi
        // adapters are tried before the other types.
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && !IsExcludedAdapter(n.Name, n.Description)
                && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
            .OrderByDescending(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
        {
            // Skips 169.254.x.x link-local addresses. An adapter with only such addresses yields
            // null here and the loop moves on.
            var ip = iface.GetIPProperties().UnicastAddresses
                .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork
                    && !u.Address.ToString().StartsWith("169.254."))?.Address.ToString();
            // Returns the first hit, so adapter order from the sort above decides the winner.
            if (!string.IsNullOrWhiteSpace(ip)) return ip;
        }
    }
    catch { }

    // Попытка 2: PowerShell Get-NetRoute
    return (await PowerShellRunner.RunAsync("$routes=Get-NetRoute -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Where-Object NextHop -ne '0.0.0.0' | Sort-Object { [int]$_.RouteMetric + [int]$_.InterfaceMetric }; $valid=@(); foreach($r in $routes){ $ad=Get-NetAdapter -InterfaceIndex $r.InterfaceIndex -ErrorAction SilentlyContinue; if($ad -and $ad.Status -eq 'Up' -and $ad.HardwareInterface -and $ad.InterfaceDescription -notmatch 'Virtual|Pseudo|VPN|Radmin|Hamachi|Tailscale|ZeroTier|TAP|Wintun|WireGuard|Hyper-V|VMware' -and $ad.Name -notmatch 'Virtual|Pseudo|VPN|Radmin|Hamachi|Tailscale|ZeroTier|TAP|Wintun|WireGuard|Hyper-V|VMware'){ $valid+=$r } }; $best=if($valid.Count -gt 0){$valid[0]}else{$routes | Select-Object -First 1}; if(-not $best){throw 'Нет основного IPv4-маршрута'}; $ip=(Get-NetIPAddress -InterfaceIndex $best.InterfaceIndex -AddressFamily IPv4 -ErrorAction Stop | Where-Object {$_.IPAddress -notlike '169.254.*'} | Select-Object -First 1).IPAddress; if(-not $ip){throw 'У активного адаптера нет IPv4-адреса'}; $ip",ct)).Trim();
}
    /// <summary>
    /// Both stop and start pass the allow-list check before sc.exe is launched. A stop on an
    /// already stopped service is not treated as a failure by RunServiceControlAsync.
    /// </summary>
    public Task StopServiceAsync(string serviceName,CancellationToken ct) { EnsureManagedService(serviceName); return RunServiceControlAsync("stop",serviceName,ct); }
    public Task StartServiceAsync(string serviceName,CancellationToken ct) { EnsureManagedService(serviceName); return RunServiceControlAsync("start",serviceName,ct); }
    /// <summary>
    /// Throws for non-managed names and for an already-cancelled token before doing any work.
    /// </summary>
    public async Task<bool> IsServiceRunningAsync(string serviceName,CancellationToken ct)
    {
        EnsureManagedService(serviceName);
        ct.ThrowIfCancellationRequested();
        // WindowsServiceStatus.IsRunning returns a nullable bool. Only a null result falls through
        // to the CIM query below.
        if (WindowsServiceStatus.IsRunning(serviceName) is { } isRunning) return isRunning;
        // Single quotes are doubled before the name is embedded in the quoted filter. The result
        // is true only when the returned State text equals Running, ignoring case.
        var name=serviceName.Replace("'","''");
        return (await PowerShellRunner.RunAsync("(Get-CimInstance Win32_Service -Filter \"Name='"+name+"'\").State",ct)).Equals("Running",StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Reads the Start value of the service's registry key. It returns 3 when the key is missing or
    /// the value is not a 32-bit integer.
    /// </summary>
    public int GetServiceStartValue(string serviceName)
    {
        EnsureManagedService(serviceName);
        using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\"+serviceName);
        return key?.GetValue("Start") is int value ? value : 3;
    }
    /// <summary>
    /// Accepts only the three Start values that SetServiceStartValueAsync can map. For example, 4
    /// becomes "disabled", while 0, 1 or any other value throws before sc.exe runs.
    /// </summary>
    public Task SetServiceStartValueAsync(string serviceName,int startValue,CancellationToken ct)
    {
        EnsureManagedService(serviceName);
        var mode=startValue switch { 2=>"auto", 3=>"demand", 4=>"disabled", _=>throw new InvalidOperationException("Неизвестный тип запуска службы Windows") };
        // sc.exe expects "start=" and the mode as separate tokens, so they are added as two
        // arguments, giving sc config name start= demand.
        return RunServiceControlAsync("config",serviceName,ct,"start=",mode);
    }
    /// <summary>
    /// Returns one snapshot per active adapter. When the native reader returns null, or native
    /// reads are off, the PowerShell script is used. Empty output from that script gives an empty
    /// list rather than an exception.
    /// </summary>
    public async Task<List<AdapterDnsSnapshot>> CaptureActiveAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var timer=Stopwatch.StartNew();
        // A null from NativeAdapterReads.TryCaptureActive means the native capture could not be
        // used. A non-null list, even an empty one, is returned as is.
        if (_useNativeReads)
        {
            var nativeAdapters=NativeAdapterReads.TryCaptureActive(false);
            if (nativeAdapters!=null)
            {
                DiagnosticWriter.Current?.Record("windows","adapter_capture_native",$"duration_ms={timer.ElapsedMilliseconds}; adapters={nativeAdapters.Count}");
                return nativeAdapters;
            }
        }
        // Takes up adapters that own an IPv4 or IPv6 default route and are not matched by the
        // keyword list. If none remain, it takes up hardware adapters minus a shorter keyword
        // list. A non-empty registry NameServer value overrides the reported servers and marks
        // that family as not automatic. For example, NameServer "a, b" splits into two servers and
        // AutomaticV4 becomes false. Ipv6Enabled comes from the ms_tcpip6 binding, or, when no
        // binding is found, from whether any IPv6 servers exist.
        const string script=@"$ErrorActionPreference='Stop'; $routeIndices=@(@(Get-NetRoute -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Select-Object -ExpandProperty InterfaceIndex -Unique) + @(Get-NetRoute -DestinationPrefix '::/0' -ErrorAction SilentlyContinue | Select-Object -ExpandProperty InterfaceIndex -Unique)); $active=@(Get-NetAdapter | Where-Object Status -eq 'Up' | Where-Object { $routeIndices -contains $_.ifIndex } | Where-Object { $_.InterfaceDescription -notmatch 'Radmin|Hamachi|VirtualBox|VMware|Hyper-V|Bluetooth|VPN|Wintun|WireGuard|OpenVPN|Xray|Tailscale|ZeroTier|TAP|Sing-box|Amnezia|Outline' -and $_.Name -notmatch 'Radmin|Hamachi|VirtualBox|VMware|Hyper-V|Bluetooth|VPN|Wintun|WireGuard|OpenVPN|Xray|Tailscale|ZeroTier|TAP|Sing-box|Amnezia|Outline' }); if($active.Count -eq 0){$active=@(Get-NetAdapter | Where-Object { $_.Status -eq 'Up' -and $_.HardwareInterface -and $_.InterfaceDescription -notmatch 'VPN|Wintun|WireGuard|OpenVPN|Xray|Tailscale|ZeroTier|TAP|Sing-box|Amnezia|Outline' -and $_.Name -notmatch 'VPN|Wintun|WireGuard|OpenVPN|Xray|Tailscale|ZeroTier|TAP|Sing-box|Amnezia|Outline' })}; $result=@($active | ForEach-Object { $i=$_.ifIndex; $rawGuid=[string]$_.InterfaceGuid; $guid=if([string]::IsNullOrWhiteSpace($rawGuid)){$null}else{$rawGuid.Trim('{}')}; $v4=Get-DnsClientServerAddress -InterfaceIndex $i -AddressFamily IPv4; $v6=Get-DnsClientServerAddress -InterfaceIndex $i -AddressFamily IPv6; $v4reg=$null; $v6reg=$null; if($guid){$guidPath='{'+$guid+'}'; $v4Path='HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\'+$guidPath; $v6Path='HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\'+$guidPath; try{if(Test-Path -LiteralPath $v4Path){$v4reg=Get-ItemProperty -LiteralPath $v4Path -ErrorAction Stop}}catch{$v4reg=$null}; try{if(Test-Path -LiteralPath $v6Path){$v6reg=Get-ItemProperty -LiteralPath $v6Path -ErrorAction Stop}}catch{$v6reg=$null}}; $v4servers=@($v4.ServerAddresses); $v6servers=@($v6.ServerAddresses); if(-not [string]::IsNullOrWhiteSpace([string]$v4reg.NameServer)){$v4servers=@(([string]$v4reg.NameServer -split '\s*,\s*') | Where-Object { $_ })}; if(-not [string]::IsNullOrWhiteSpace([string]$v6reg.NameServer)){$v6servers=@(([string]$v6reg.NameServer -split '\s*,\s*') | Where-Object { $_ })}; $binding=Get-NetAdapterBinding -Name $_.Name -ComponentID ms_tcpip6 -ErrorAction SilentlyContinue | Select-Object -First 1; $ipv6Enabled=if($null -ne $binding){[bool]$binding.Enabled}else{[bool]($v6servers.Count -gt 0)}; [pscustomobject]@{ InterfaceAlias=$_.Name; InterfaceIndex=$i; InterfaceId=$guid; Ipv6Enabled=$ipv6Enabled; AutomaticV4=[string]::IsNullOrWhiteSpace([string]$v4reg.NameServer); AutomaticV6=[string]::IsNullOrWhiteSpace([string]$v6reg.NameServer); Ipv4Servers=$v4servers; Ipv6Servers=$v6servers } }); Write-ZentaFenJson -InputObject $result -Depth 4";
        var json=await PowerShellRunner.RunJsonAsync(script,"read_adapters",ct);
        // Empty or whitespace output is read as "no adapters", not as an error.
        if (string.IsNullOrWhiteSpace(json)) return [];
        var trimmed=json.Trim();
        // The script's output may be a single object rather than an array, so both shapes are
        // deserialized. A null single object becomes an empty list.
        if (trimmed.StartsWith("{"))
        {
            var single=JsonSerializer.Deserialize<AdapterDnsSnapshot>(trimmed,ClientJson.Options);
            return single==null ? [] : [single];
        }
        return JsonSerializer.Deserialize<List<AdapterDnsSnapshot>>(trimmed,ClientJson.Options)??[];
    }
    /// <summary>
    /// Points every target at dnsAddress for IPv4, and at ::1 for IPv6 on adapters whose snapshot
    /// requires IPv6 DNS. The native setter is tried first, then one combined PowerShell script.
    /// </summary>
    public async Task AssignLocalAsync(IEnumerable<AdapterDnsSnapshot> adapters,string dnsAddress,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var targets=adapters.ToArray();
        var timer=Stopwatch.StartNew();
        if (_useNativeReads)
        {
            // On native success it returns at once. No PowerShell runs and the cache is not
            // flushed.
            if (NativeDnsSettings.TryAssignLocal(targets,dnsAddress,"::1",out var nativeError))
            {
                DiagnosticWriter.Current?.Record("windows","dns_assign_native",$"duration_ms={timer.ElapsedMilliseconds}; adapters={targets.Length}");
                return;
            }
            // A native failure with an empty error text falls back silently. Otherwise the reason
            // is logged before the PowerShell path runs.
            if (!string.IsNullOrWhiteSpace(nativeError))
                DiagnosticWriter.Current?.Record("windows","dns_assign_native_fallback",$"reason={nativeError}; duration_ms={timer.ElapsedMilliseconds}");
        }
        // Statements are joined with "; " into one script. Because of the Stop preference, the
        // first failing adapter aborts the rest. For example, two adapters, one of them needing
        // IPv6, produce 1 + 2 + 4 = 7 statements.
        var script=new List<string>{"$ErrorActionPreference='Stop'"};
        foreach (var adapter in targets)
        {
            script.Add(ResolveAdapter(adapter));
            script.Add("Get-DnsClientServerAddress -InterfaceIndex $ifIndex -AddressFamily IPv4 -ErrorAction Stop | Set-DnsClientServerAddress -ServerAddresses "+PowerShellArray([dnsAddress])+" -ErrorAction Stop");
            // The IPv6 step throws when the ms_tcpip6 binding is disabled, so that adapter fails
            // instead of keeping its old IPv6 servers.
            if (adapter.RequiresIpv6Dns)
            {
                script.Add("$binding=Get-NetAdapterBinding -Name $adapter.Name -ComponentID ms_tcpip6 -ErrorAction Stop; if(-not $binding.Enabled){throw 'IPv6 выключен на адаптере'}");
                script.Add("Get-DnsClientServerAddress -InterfaceIndex $ifIndex -AddressFamily IPv6 -ErrorAction Stop | Set-DnsClientServerAddress -ServerAddresses @('::1') -ErrorAction Stop");
            }
        }
        await PowerShellRunner.RunAsync(string.Join("; ",script),ct);
    }
    /// <summary>
    /// Does the same as AssignLocalAsync, then flushes the resolver cache. The native path flushes
    /// only through the P/Invoke call. The PowerShell path ends its script with
    /// Clear-DnsClientCache and then also calls the P/Invoke flush.
    /// </summary>
    public async Task AssignLocalAndFlushAsync(IEnumerable<AdapterDnsSnapshot> adapters,string dnsAddress,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var targets=adapters.ToArray();
        // DNS-перенаправление = кэш неверный. Сразу после применения —
        // вызываем DnsFlushResolverCache.
        var timer=Stopwatch.StartNew();
        if (_useNativeReads)
        {
            if (NativeDnsSettings.TryAssignLocal(targets,dnsAddress,"::1",out var nativeError))
            {
                // Flush errors are swallowed, so a failed flush never undoes a successful
                // assignment.
                try { DnsFlushResolverCache(); } catch { }
                DiagnosticWriter.Current?.Record("windows","dns_assign_native",$"duration_ms={timer.ElapsedMilliseconds}; adapters={targets.Length}; flushed=true");
                return;
            }
            if (!string.IsNullOrWhiteSpace(nativeError))
                DiagnosticWriter.Current?.Record("windows","dns_assign_native_fallback",$"reason={nativeError}; duration_ms={timer.ElapsedMilliseconds}");
        }
        // The server array is built once and reused for every adapter, since every adapter gets
        // the same IPv4 server.
        var script=new List<string>{"$ErrorActionPreference='Stop'"};
        var dnsServers=PowerShellArray([dnsAddress]);
        foreach (var adapter in targets)
        {
            script.Add(ResolveAdapter(adapter));
            script.Add("Get-DnsClientServerAddress -InterfaceIndex $ifIndex -AddressFamily IPv4 -ErrorAction Stop | Set-DnsClientServerAddress -ServerAddresses "+dnsServers+" -ErrorAction Stop");
            if (adapter.RequiresIpv6Dns)
            {
                script.Add("$binding=Get-NetAdapterBinding -Name $adapter.Name -ComponentID ms_tcpip6 -ErrorAction Stop; if(-not $binding.Enabled){throw 'IPv6 выключен на адаптере'}");
                script.Add("Get-DnsClientServerAddress -InterfaceIndex $ifIndex -AddressFamily IPv6 -ErrorAction Stop | Set-DnsClientServerAddress -ServerAddresses @('::1') -ErrorAction Stop");
            }
        }
        // ClearDnsClientCache
        script.Add("Clear-DnsClientCache");
        await PowerShellRunner.RunAsync(string.Join("; ",script),ct);
        // This runs only after the script completes without throwing. A script failure propagates
        // before this flush.
        try { DnsFlushResolverCache(); } catch { }
    }
    public Task RestoreAsync(IEnumerable<AdapterDnsSnapshot> adapters,CancellationToken ct)
        => RestoreAndVerifyAsync(adapters,null,ct);
    /// <summary>
    /// Runs the restoration script from DnsRestoration for the snapshots, passing
    /// managedDnsAddress. RestoreAsync passes null here. The JSON result must carry a boolean
    /// Success property and an Error property.
    /// </summary>
    public async Task RestoreAndVerifyAsync(IEnumerable<AdapterDnsSnapshot> adapters,string? managedDnsAddress,CancellationToken ct)
    {
        var json=await PowerShellRunner.RunJsonAsync(DnsRestoration.CreateScript(adapters,managedDnsAddress,true),"restore_dns",ct);
        using var document=JsonDocument.Parse(json);
        var root=document.RootElement;
        // Throws with the script's Error text, or with a generic message when that text is null.
        // The cache flush below therefore happens only after a confirmed restore.
        if (!root.GetProperty("Success").GetBoolean())
            throw new InvalidOperationException(root.GetProperty("Error").GetString()??"Windows не подтвердила восстановление DNS");
        // После восстановления DNS — сразу очистить кэш.
        try { DnsFlushResolverCache(); } catch { }
    }
    /// <summary>
    /// Returns a PowerShell fragment that sets $adapter, $ifIndex and $guid for the statements that
    /// follow it in the same script.
    /// </summary>
    private static string ResolveAdapter(AdapterDnsSnapshot adapter)
    {
        // When the snapshot has a GUID, the adapter is matched by GUID with braces stripped on
        // both sides. If no adapter matches, the script throws a message naming the alias.
        if (!string.IsNullOrWhiteSpace(adapter.InterfaceId))
        {
            var id=PowerShellLiteral(adapter.InterfaceId.Trim('{','}'));
            return "$adapter=Get-NetAdapter | Where-Object {$_.InterfaceGuid.ToString().Trim('{}') -eq '"+id+"'} | Select-Object -First 1; if(-not $adapter){throw 'Сетевой адаптер «"+PowerShellLiteral(adapter.InterfaceAlias)+"» больше не найден'}; $ifIndex=$adapter.ifIndex; $guid=$adapter.InterfaceGuid.ToString().Trim('{}')";
        }
        // Without a GUID it looks the adapter up by the saved interface index. The doubled braces
        // in this interpolated string emit a literal '{}' into the script.
        return $"$adapter=Get-NetAdapter -InterfaceIndex {adapter.InterfaceIndex} -ErrorAction Stop; $ifIndex=$adapter.ifIndex; $guid=$adapter.InterfaceGuid.ToString().Trim('{{}}')";
    }
    /// <summary>
    /// Wraps each value as a single-quoted PowerShell literal. For example, values a and b'c become
    /// @('a','b''c').
    /// </summary>
    private static string PowerShellArray(IEnumerable<string> values)
        => "@(" + string.Join(',',values.Select(value=>"'"+PowerShellLiteral(value)+"'")) + ")";
    /// <summary>
    /// Doubling is the escape for a quote inside a single-quoted PowerShell string, so O'Net
    /// becomes O''Net.
    /// </summary>
    private static string PowerShellLiteral(string value) => value.Replace("'","''");
    /// <summary>
    /// Tries the P/Invoke flush first. If it reports failure or throws, ipconfig /flushdns is run
    /// and awaited for at most two seconds, and then the P/Invoke flush is tried once more. All
    /// errors are swallowed.
    /// </summary>
    public async Task FlushCacheAsync(CancellationToken ct)
    {
        // Предпочитаем P/Invoke DnsFlushResolverCache (dnsapi.dll) — мгновенно,
        // без создания процесса.
        try
        {
            // A nonzero BOOL means the flush succeeded, so no process is started.
            if (DnsFlushResolverCache() != 0) return;
        }
        catch { /* fall through to process */ }
        // Fallback: ipconfig /flushdns.
        try
        {
            // Output is redirected but never read, and the process is disposed when the method
            // leaves this block.
            var info=new ProcessStartInfo("ipconfig","/flushdns") { CreateNoWindow=true, UseShellExecute=false, RedirectStandardOutput=true, RedirectStandardError=true };
            using var proc=Process.Start(info);
            if (proc!=null)
                await proc.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(2),ct); // не дольше 2 с
        }
        catch { }
        // Runs after the ipconfig attempt whether or not that attempt succeeded or timed out.
        try { DnsFlushResolverCache(); } catch { }
    }


    /// <summary>
    /// Ищет адаптеры с "мертвыми" локальными DNS-адресами (10.255.255.x, 127.x, 169.254.x, ::1, собственные адреса),
    /// оставшимися после завершения VPN, и сбрасывает их на DHCP.
    /// </summary>
public async Task SanitizeDeadDnsAsync(CancellationToken ct)
{
    ct.ThrowIfCancellationRequested();

    // HasDeadDns also returns true when the interface scan throws, so a failed scan still leads to
    // the reset script.
    if (HasDeadDns())
    {
        DiagnosticWriter.Current?.Record("network", "stale_dns_detected",
            "Обнаружены зависшие локальные DNS-адреса без активного прокси; сбрасываем на автоматический DHCP", "warning");

        try
        {
            // For each up adapter not matched by the keyword list, the script resets IPv4 DNS to
            // automatic when any server is 127.x, 10.255.255.x, 169.254.x or one of the machine's
            // own IPv4 addresses. It resets IPv6 DNS when a server is ::1 in short or long form.
            // Each family falls back to netsh when Set-DnsClientServerAddress fails. The JSON
            // lists the reset entries as Name:IPv4 or Name:IPv6.
            var result = await PowerShellRunner.RunJsonAsync(@"
$ErrorActionPreference = 'SilentlyContinue'
$reset = @()
$localIps = @(Get-NetIPAddress -AddressFamily IPv4 -ErrorAction SilentlyContinue | ForEach-Object { $_.IPAddress })
foreach ($adapter in @(Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Up' })) {
    $desc = (($adapter.Name + ' ' + $adapter.InterfaceDescription).ToLowerInvariant())
    if ($desc -match 'vpn|wintun|wireguard|tap') { continue }

    $v4 = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue
    $badV4 = @($v4.ServerAddresses | Where-Object {
        $_ -match '^(127\.|10\.255\.255\.|169\.254\.)' -or ($localIps -contains $_)
    })
    if ($badV4.Count -gt 0) {
        try { Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv4 -ResetServerAddresses -ErrorAction Stop }
        catch { netsh interface ipv4 set dnsservers name=$($adapter.ifIndex) source=dhcp | Out-Null }
        $reset += ($adapter.Name + ':IPv4')
    }

    $v6 = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv6 -ErrorAction SilentlyContinue
    $badV6 = @($v6.ServerAddresses | Where-Object { $_ -eq '::1' -or $_ -eq '0:0:0:0:0:0:0:1' })
    if ($badV6.Count -gt 0) {
        try { Set-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily IPv6 -ResetServerAddresses -ErrorAction Stop }
        catch { netsh interface ipv6 set dnsservers name=$($adapter.ifIndex) source=dhcp | Out-Null }
        $reset += ($adapter.Name + ':IPv6')
    }
}
Clear-DnsClientCache -ErrorAction SilentlyContinue
Write-ZentaFenJson -InputObject ([pscustomobject]@{ Reset = $reset })", "sanitize_dead_dns", ct);

            // The raw JSON text is logged as is, including the empty Reset list when no adapter
            // needed changes.
            DiagnosticWriter.Current?.Record("network", "stale_dns_reset_dhcp", result);
        }
        catch (Exception err)
        {
            // Script failures are only logged. The policy cleanup and the flush below still run.
            DiagnosticWriter.Current?.Record("network", "stale_dns_reset_failed", err.Message, "warning");
        }
    }

    // Даже без найденных мёртвых DNS — убираем устаревшие правила браузеров и раннего блокера.
    BrowserDohPolicyManager.RemovePolicies();
    // These cleanup steps run on every call, whether or not dead DNS was detected and whether or
    // not the reset succeeded.
    ConnectionFlusher.DisableDoHBlock();
    await FlushCacheAsync(ct);
}

    /// <summary>
    /// Returns true when a non-excluded, up, non-loopback adapter uses a DNS address matching the
    /// prefixes below, ::1, or any unicast address of the up adapters. Any exception also yields
    /// true.
    /// </summary>
    public static bool HasDeadDns()
    {
        try
        {
            // The list is materialized so that it can be walked twice: once for local addresses
            // and once for DNS servers.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();
            // Collects the unicast addresses of every up, non-loopback adapter, including the
            // excluded ones. A DNS server equal to one of the machine's own addresses therefore
            // counts as dead.
            var localIps = interfaces
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var netInterface in interfaces)
            {
                // Skips adapters whose name or description contains one of these four substrings,
                // ignoring case.
                var text = (netInterface.Name + " " + netInterface.Description).ToLowerInvariant();
                if (text.Contains("vpn") || text.Contains("wintun") || text.Contains("wireguard") || text.Contains("tap"))
                    continue;

                foreach (var dns in netInterface.GetIPProperties().DnsAddresses)
                {
                    var address = dns.ToString();
                    if (address.StartsWith("10.255.255.")
                        || address.StartsWith("127.")
                        || address.StartsWith("169.254.")
                        || address == "::1"
                        || localIps.Contains(address))
                        return true;
                }
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    public async Task<bool> AnyUsesLocalhostAsync(CancellationToken ct)
    {
        // The script prints the word true or false, and the C# side compares that text ignoring
        // case.
        var result=await PowerShellRunner.RunAsync("$x=Get-DnsClientServerAddress | Where-Object { $_.ServerAddresses -contains '127.0.0.1' -or $_.ServerAddresses -contains '::1' }; if($x){'true'}else{'false'}",ct);
        return result.Equals("true",StringComparison.OrdinalIgnoreCase);
    }
public async Task<bool> UsesLocalhostAsync(IEnumerable<int> interfaceIndices,CancellationToken ct)
{
    var indices=interfaceIndices.Distinct().ToArray();
    // Returns false for an empty list without starting PowerShell.
    if (indices.Length==0) return false;
    // The indices are integers, so they are joined into the array literal without quoting. For
    // example, 5,7 becomes @(5,7).
    var arr=string.Join(',',indices);
    var result=await PowerShellRunner.RunAsync(
        "$indices=@("+arr+"); $x=Get-DnsClientServerAddress | Where-Object { $indices -contains $_.InterfaceIndex -and ($_.ServerAddresses -contains '127.0.0.1' -or $_.ServerAddresses -contains '::1') }; if($x){'true'}else{'false'}",ct);
    return result.Equals("true",StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Like UsesLocalhostAsync, but the managed address also counts as a match. A blank managed address
/// delegates to UsesLocalhostAsync. A match on any one interface is enough for true.
/// </summary>
public async Task<bool> UsesManagedDnsAsync(IEnumerable<int> interfaceIndices,string managedDnsAddress,CancellationToken ct)
{
    if (string.IsNullOrWhiteSpace(managedDnsAddress)) return await UsesLocalhostAsync(interfaceIndices,ct);
    var indices=interfaceIndices.Distinct().ToArray();
    if (indices.Length==0) return false;
    var arr=string.Join(',',indices);
    // The managed address is quote-doubled before it is placed inside a single-quoted literal in
    // the script.
    var address=managedDnsAddress.Replace("'","''");
    var result=await PowerShellRunner.RunAsync(
        $"$indices=@({arr});$x=Get-DnsClientServerAddress|Where-Object{{$indices -contains $_.InterfaceIndex -and ($_.ServerAddresses -contains '{address}' -or $_.ServerAddresses -contains '127.0.0.1' -or $_.ServerAddresses -contains '::1')}};if($x){{'true'}}else{{'false'}}",ct);
    return result.Equals("true",StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Unlike the Uses methods, this requires every listed interface to be active and fully verified.
/// </summary>
public async Task<bool> AllUseManagedDnsAsync(IEnumerable<int> indices,string address,CancellationToken ct)
{
    var expected=indices.Distinct().ToHashSet();
    if (expected.Count==0) return false;
    var matched=(await CaptureActiveAsync(ct)).Where(x=>expected.Contains(x.InterfaceIndex)).ToArray();
    // Every expected index must appear among the captured adapters. For example, with expected
    // {5,7} and only 5 captured, 1 ≠ 2 and the result is false without any verification.
    if (matched.Length!=expected.Count) return false;
    // IPv6 is always checked against ::1 here, for adapters that require IPv6 DNS.
    var verification=await VerifyManagedDnsAsync(matched,address,"::1",ct);
    return verification.Success;
}
/// <summary>
/// Checks that each adapter has exactly one IPv4 server equal to ipv4Address. For adapters
/// requiring IPv6 DNS, it also checks that IPv6 is bound and that there is exactly one IPv6 server
/// equal to ipv6Address. Comparisons ignore case.
/// </summary>
public async Task<DnsAdapterVerification> VerifyManagedDnsAsync(
    IEnumerable<AdapterDnsSnapshot> adapters,
    string ipv4Address,
    string ipv6Address,
    CancellationToken ct)
{
    var expected=adapters.ToArray();
    // An empty input returns a failed result with a message instead of throwing.
    if (expected.Length==0)
        return new DnsAdapterVerification(false,"Нет сетевых адаптеров для проверки DNS");
    ct.ThrowIfCancellationRequested();
    var verifyWatch=Stopwatch.StartNew();
    if (_useNativeReads)
    {
        // The native check is tried up to four times, with 40 ms pauses between attempts, so at
        // most 120 ms is spent waiting. Only a successful native result is returned. A failure or
        // null after the fourth try falls through to the PowerShell check.
        for (var attempt=0;attempt<4;attempt++)
        {
            var nativeResult=NativeAdapterReads.TryVerify(expected,ipv4Address,ipv6Address);
            if (nativeResult is { Success: true })
            {
                DiagnosticWriter.Current?.Record("windows","dns_verify_native",$"duration_ms={verifyWatch.ElapsedMilliseconds}; adapters={expected.Length}; attempts={attempt+1}");
                return nativeResult;
            }
            // No delay follows the last attempt. Cancelling the token during a delay throws out of
            // the method.
            if (attempt<3) await Task.Delay(40,ct);
        }
    }
    // Mismatches are collected in $errors rather than thrown, so one run reports every bad
    // adapter. Failures to resolve an adapter still stop the script because of the Stop
    // preference.
    var script=new List<string>{"$ErrorActionPreference='Stop'; $errors=@()"};
    foreach (var adapter in expected)
    {
        script.Add(ResolveAdapter(adapter));
        var alias=PowerShellLiteral(adapter.InterfaceAlias);
        var v4=PowerShellLiteral(ipv4Address);
        // Fails when the list has a count other than one. For example, servers [x, y] give a count
        // of 2, so the adapter is reported with both addresses joined by ", ".
        script.Add($"$v4=@(Get-DnsClientServerAddress -InterfaceIndex $ifIndex -AddressFamily IPv4 -ErrorAction Stop | ForEach-Object {{$_.ServerAddresses}}); if($v4.Count -ne 1 -or $v4[0] -ine '{v4}'){{$errors+=('На адаптере «{alias}» сохранился посторонний IPv4 DNS: '+($v4 -join ', '))}}");
        if (adapter.RequiresIpv6Dns)
        {
            var v6=PowerShellLiteral(ipv6Address);
            script.Add("$binding=Get-NetAdapterBinding -Name $adapter.Name -ComponentID ms_tcpip6 -ErrorAction Stop; if(-not $binding.Enabled){$errors+=('IPv6 отключён на адаптере «"+alias+"»')}");
            script.Add($"$v6=@(Get-DnsClientServerAddress -InterfaceIndex $ifIndex -AddressFamily IPv6 -ErrorAction Stop | ForEach-Object {{$_.ServerAddresses}}); if($v6.Count -ne 1 -or $v6[0] -ine '{v6}'){{$errors+=('На адаптере «{alias}» сохранился посторонний IPv6 DNS: '+($v6 -join ', '))}}");
        }
    }
    // Success is true only when no errors were collected. Error holds all messages joined with ";
    // ", or an empty string.
    script.Add("Write-ZentaFenJson -InputObject ([pscustomobject]@{Success=($errors.Count -eq 0); Error=($errors -join '; ')})");
    var verifyJson=await PowerShellRunner.RunJsonAsync(string.Join("; ",script),"verify_dns",ct);
    using var document=JsonDocument.Parse(verifyJson);
    var root=document.RootElement;
    return new DnsAdapterVerification(
        root.GetProperty("Success").GetBoolean(),
        root.GetProperty("Error").GetString());
}
    /// <summary>
    /// Returns a description of the processes listening on port 53, or an empty string when no
    /// owner is found.
    /// </summary>
    public async Task<string> FindPort53OwnerAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Any non-null answer from Port53Inventory is returned as is, skipping both the listener
        // check and the script.
        if (Port53Inventory.FindOwner(53) is { } nativeOwner) return nativeOwner;

        // Системный API не может определить владельца заблокированного окружением процесса.
        // В таком случае без расчёта идём по PowerShell-пути ниже.
        try
        {
            var properties=IPGlobalProperties.GetIPGlobalProperties();
            var udp=properties.GetActiveUdpListeners();
            var tcp=properties.GetActiveTcpListeners();
            // When the in-process listener tables show nothing on port 53, it returns early
            // without running PowerShell. If reading those tables throws, the script runs anyway.
            if (!udp.Any(endpoint=>endpoint.Port==53) && !tcp.Any(endpoint=>endpoint.Port==53))
                return string.Empty;
        }
        catch { }
        // Gathers owning PIDs from UDP endpoints and listening TCP sockets on port 53, dropping 0
        // and duplicates. Each PID becomes "name (PID n; службы: a, b)", or uses the
        // unknown-process label when the process is gone. The items are joined with "; ".
        const string script="$p=@((Get-NetUDPEndpoint -LocalPort 53 -ErrorAction SilentlyContinue).OwningProcess)+@((Get-NetTCPConnection -LocalPort 53 -State Listen -ErrorAction SilentlyContinue).OwningProcess)|Where-Object {$_ -gt 0}|Select-Object -Unique; $items=@($p|ForEach-Object{$ownerPid=$_;$process=Get-Process -Id $ownerPid -ErrorAction SilentlyContinue;$services=@(Get-CimInstance Win32_Service -Filter ('ProcessId='+$ownerPid) -ErrorAction SilentlyContinue|Select-Object -ExpandProperty Name);$name=if($process){$process.ProcessName}else{'неизвестный процесс'};$suffix=if($services.Count -gt 0){'; службы: '+($services -join ', ')}else{''};$name+' (PID '+$ownerPid+$suffix+')'});$items -join '; '";
        return await PowerShellRunner.RunAsync(script,ct);
    }

    /// <summary>
    /// Returns a display name for the first up adapter judged to be an active VPN, or null. The
    /// PowerShell route check runs only when the in-process enumeration throws, not when it simply
    /// finds nothing.
    /// </summary>
    public async Task<string?> FindActiveVpnAsync(CancellationToken ct)
    {
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

            foreach (var ni in interfaces)
            {
                if (IsActiveVpnAdapter(ni.Name, ni.Description, ni))
                    return FormatVpnName(ni.Name, ni.Description);
            }
            // This return is inside the try, so a normal "no VPN" result never reaches the
            // PowerShell fallback.
            return null;
        }
        catch { }

        // The script checks adapters behind the IPv4 default route and the two /1 halves that
        // together cover the IPv4 space. It matches a keyword list and skips two named adapters
        // when their combined metric exceeds 500. The returned adapter name is passed to
        // FormatVpnName as both name and description.
        try
        {
            // Fallback PowerShell, если системный API выбросил исключение
            const string vpnCheck = "$vpnKeywords = 'planet|xray|wintun|wireguard|openvpn|vpn|tunnel|tap|sing-box|amnezia|outline|warp|v2ray|clash|nekoray'; $routes = Get-NetRoute -ErrorAction SilentlyContinue | Where-Object { ($_.DestinationPrefix -eq '0.0.0.0/0' -or $_.DestinationPrefix -eq '0.0.0.0/1' -or $_.DestinationPrefix -eq '128.0.0.0/1') }; foreach ($r in $routes) { $ad = Get-NetAdapter -InterfaceIndex $r.InterfaceIndex -ErrorAction SilentlyContinue; if ($ad -and $ad.Status -eq 'Up') { if ($ad.InterfaceDescription -match $vpnKeywords -or $ad.Name -match $vpnKeywords) { if ($ad.Name -match 'Radmin|Hamachi' -and ([int]$r.RouteMetric + [int]$r.InterfaceMetric -gt 500)) { continue } return $ad.Name } } }; return ''";
            var psResult = (await PowerShellRunner.RunAsync(vpnCheck, ct)).Trim();
            if (!string.IsNullOrWhiteSpace(psResult))
                return FormatVpnName(psResult, psResult);
        }
        catch { }

        return null;
    }

    /// <summary>
    /// An adapter counts as a VPN when it passes the name check and then the usage check: a
    /// non-link-local IPv4 address plus either an IPv4 gateway or one of the listed type and
    /// keyword exemptions.
    /// </summary>
    private static bool IsActiveVpnAdapter(string name, string desc, NetworkInterface ni)
    {
        var lowerName = name.ToLowerInvariant();
        var lowerDesc = desc.ToLowerInvariant();

        // These two name substrings exclude an adapter before any other test, whatever its type or
        // description.
        if (lowerName.Contains("radmin") || lowerName.Contains("hamachi")) return false;

        var isVpnName = lowerName.Contains("planet") || lowerDesc.Contains("planet")
            || lowerName.Contains("xray") || lowerDesc.Contains("xray")
            || lowerName.Contains("wintun") || lowerDesc.Contains("wintun")
            || lowerName.Contains("wireguard") || lowerDesc.Contains("wireguard")
            || lowerName.Contains("openvpn") || lowerDesc.Contains("openvpn")
            || lowerName.Contains("amnezia") || lowerDesc.Contains("amnezia")
            || lowerName.Contains("outline") || lowerDesc.Contains("outline")
            || lowerName.Contains("warp") || lowerDesc.Contains("warp")
            || lowerName.Contains("sing-box") || lowerDesc.Contains("sing-box")
            || lowerName.Contains("v2ray") || lowerDesc.Contains("v2ray")
            || lowerName.Contains("nekoray") || lowerDesc.Contains("nekoray")
            || lowerName.Contains("clash") || lowerDesc.Contains("clash");

        // A Tunnel-type adapter counts unless its name or description contains teredo or isatap.
        // An adapter of PropVirtualInterfaceType counts only if its name or description mentions
        // vpn or tunnel.
        var isVirtualTun = (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                && !lowerName.Contains("teredo")
                && !lowerName.Contains("isatap")
                && !lowerDesc.Contains("teredo")
                && !lowerDesc.Contains("isatap"))
            || (ni.NetworkInterfaceType == PropVirtualInterfaceType
                && (lowerName.Contains("vpn") || lowerName.Contains("tunnel") || lowerDesc.Contains("tunnel") || lowerDesc.Contains("vpn")));

        // An adapter that matches neither the keywords nor the tunnel rules is rejected before its
        // IP properties are read.
        if (!isVpnName && !isVirtualTun) return false;

        // Проверяем что адаптер реально используется (есть IP и маршрут по умолчанию)
        var props = ni.GetIPProperties();
        // Link-local 169.254.x.x addresses do not count as having an IP.
        bool hasIp = props.UnicastAddresses.Any(u =>
            u.Address.AddressFamily == AddressFamily.InterNetwork
            && !u.Address.ToString().StartsWith("169.254."));
        bool hasRoute = props.GatewayAddresses.Any(g =>
            g.Address.AddressFamily == AddressFamily.InterNetwork
            && !g.Address.Equals(IPAddress.Any));

        // A gateway is not required for tunnel-type adapters or for the keyword cases listed. For
        // example, a Tunnel-type adapter with an IPv4 address but no gateway still returns true.
        return hasIp && (hasRoute || ni.NetworkInterfaceType == PropVirtualInterfaceType || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel || lowerName.Contains("tunnel") || lowerDesc.Contains("tunnel") || lowerName.Contains("planet") || lowerDesc.Contains("xray"));
    }

    /// <summary>
    /// Maps keyword hits in the combined name and description to display labels. The first matching
    /// check wins, so text containing both planet and xray gets the planet label. Without a hit it
    /// returns the name, or "VPN" when the name is blank.
    /// </summary>
    private static string FormatVpnName(string name, string desc)
    {
        var lower = (name + " " + desc).ToLowerInvariant();
        if (lower.Contains("planet")) return "PlanetVPN";
        if (lower.Contains("xray")) return "Xray / PlanetVPN";
        if (lower.Contains("wireguard")) return "WireGuard";
        if (lower.Contains("openvpn")) return "OpenVPN";
        if (lower.Contains("amnezia")) return "Amnezia VPN";
        if (lower.Contains("outline")) return "Outline";
        if (lower.Contains("warp") || lower.Contains("cloudflare")) return "Cloudflare WARP";
        if (lower.Contains("sing-box")) return "sing-box";
        if (lower.Contains("tailscale")) return "Tailscale";
        if (lower.Contains("zerotier")) return "ZeroTier";
        return string.IsNullOrWhiteSpace(name) ? "VPN" : name;
    }

    /// <summary>
    /// Every public service method calls this first. Only SharedAccess and hns, compared ignoring
    /// case, pass. Any other name throws.
    /// </summary>
    private static void EnsureManagedService(string serviceName)
    {
        if (!serviceName.Equals("SharedAccess", StringComparison.OrdinalIgnoreCase)
            && !serviceName.Equals("hns", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Эту службу нельзя изменять из ZentaFen DNS");
    }

    /// <summary>
    /// Runs sc.exe with the action, the service name and any extra arguments. It throws when the
    /// exit code is nonzero, except for the two already-in-state cases below.
    /// </summary>
    private static async Task RunServiceControlAsync(
        string action,
        string serviceName,
        CancellationToken ct,
        params string[] arguments)
    {
        var info=new ProcessStartInfo("sc.exe")
        {
            UseShellExecute=false,
            CreateNoWindow=true,
            RedirectStandardOutput=true,
            RedirectStandardError=true
        };
        // ArgumentList passes each token separately, so names and values need no manual quoting.
        info.ArgumentList.Add(action);
        info.ArgumentList.Add(serviceName);
        foreach (var argument in arguments) info.ArgumentList.Add(argument);

        using var process=Process.Start(info)
            ?? throw new InvalidOperationException("Не удалось запустить управление службами Windows");
        // Both streams are read before waiting for exit, so a full output pipe cannot block the
        // child process while it is being awaited.
        var output=process.StandardOutput.ReadToEndAsync(ct);
        var error=process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        var text=((await output)+Environment.NewLine+(await error)).Trim();
        // Output containing 1056 on start, or 1062 on stop, is accepted even when the exit code is
        // nonzero.
        var startAlreadyRunning=action.Equals("start",StringComparison.OrdinalIgnoreCase)
            && text.Contains("1056",StringComparison.Ordinal);
        var stopAlreadyStopped=action.Equals("stop",StringComparison.OrdinalIgnoreCase)
            && text.Contains("1062",StringComparison.Ordinal);
        // The error message is the combined stdout and stderr text, or a generic message naming
        // the action and service when both streams are empty.
        if (process.ExitCode!=0 && !startAlreadyRunning && !stopAlreadyStopped)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(text)
                ? "Не удалось выполнить "+action+" для службы "+serviceName
                : text);
    }
}
