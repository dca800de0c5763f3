using System.Text.Json;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// PowerShell that returns adapters to the DNS saved before connecting. Body expects $snapshots
/// (objects shaped like service-state.json's camelCase adapterSnapshots) and $managedDns, and
/// leaves every failure in $restoreErrors; the watchdog script and AdapterManager share it.
/// </summary>
public static class DnsRestoration
{
    /// <summary>
    /// A family is automatic under AdapterDnsSnapshot.EffectiveAutomaticV4/V6's rule and is reset
    /// to DHCP; a static family gets its saved servers back. IPv6 is touched only where ipv6Enabled
    /// is not false. The adapter is found by interfaceId, or by interfaceIndex when no id was saved,
    /// and the result is read back before it counts.
    /// </summary>
    public const string Body = """
$restoreErrors = @()
foreach ($s in @($snapshots)) {
    $alias = [string]$s.interfaceAlias
    try {
        if (-not [string]::IsNullOrWhiteSpace([string]$s.interfaceId)) {
            $id = ([string]$s.interfaceId).Trim('{}')
            $adapter = Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { $_.InterfaceGuid.ToString().Trim('{}') -eq $id } | Select-Object -First 1
        } else {
            $adapter = Get-NetAdapter -InterfaceIndex ([int]$s.interfaceIndex) -ErrorAction SilentlyContinue
        }
        if (-not $adapter) { $restoreErrors += ('Сетевой адаптер «' + $alias + '» больше не найден'); continue }
        $families = @(@{ Name = 'IPv4'; Auto = ([bool]$s.automaticV4 -or $s.dhcpV4 -eq $true -or @($s.ipv4Servers | Where-Object { $_ }).Count -eq 0); Servers = @($s.ipv4Servers | Where-Object { $_ }) })
        if ($s.ipv6Enabled -ne $false) {
            $families += @{ Name = 'IPv6'; Auto = ([bool]$s.automaticV6 -or $s.dhcpV6 -eq $true -or @($s.ipv6Servers | Where-Object { $_ }).Count -eq 0); Servers = @($s.ipv6Servers | Where-Object { $_ }) }
        }
        foreach ($f in $families) {
            $current = Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily $f.Name -ErrorAction Stop
            if ($f.Auto) { $current | Set-DnsClientServerAddress -ResetServerAddresses -ErrorAction Stop }
            else { $current | Set-DnsClientServerAddress -ServerAddresses $f.Servers -ErrorAction Stop }
            $after = @((Get-DnsClientServerAddress -InterfaceIndex $adapter.ifIndex -AddressFamily $f.Name -ErrorAction Stop).ServerAddresses)
            $restored = if ($f.Auto) {
                @($after | Where-Object { $_ -match '^127\.' -or $_ -eq '::1' -or $_ -eq '0:0:0:0:0:0:0:1' -or ($managedDns -and $_ -eq $managedDns) }).Count -eq 0
            } else { ($after -join ',') -eq ($f.Servers -join ',') }
            if (-not $restored) { $restoreErrors += ('На адаптере «' + $alias + '» не восстановлен ' + $f.Name + ' DNS: ' + ($after -join ', ')) }
        }
    } catch {
        $restoreErrors += ('Не удалось восстановить DNS адаптера «' + $alias + '»: ' + $_.Exception.Message)
    }
}
""";

    /// <summary>
    /// A whole script: $snapshots and $managedDns come from the arguments, then Body. With
    /// writeResult it ends with Write-ZentaFenJson of {Success, Error} for PowerShellRunner.RunJsonAsync.
    /// </summary>
    public static string CreateScript(IEnumerable<AdapterDnsSnapshot> adapters, string? managedDnsAddress, bool writeResult)
    {
        // The same shape as the state file, so Body reads both the same way.
        var state = JsonSerializer.Serialize(new { AdapterSnapshots = adapters.ToArray() }, ClientJson.Options);
        var script = "$ErrorActionPreference = 'SilentlyContinue'\n" +
            "$state = ConvertFrom-Json '" + state.Replace("'", "''") + "'\n" +
            "$snapshots = @($state.adapterSnapshots)\n" +
            "$managedDns = " + (string.IsNullOrWhiteSpace(managedDnsAddress) ? "$null" : "'" + managedDnsAddress.Replace("'", "''") + "'") + "\n" +
            Body;
        return writeResult
            ? script + "\nWrite-ZentaFenJson -InputObject ([pscustomobject]@{ Success = ($restoreErrors.Count -eq 0); Error = ($restoreErrors -join '; ') })"
            : script;
    }
}
