using System.Diagnostics;
using System.Runtime.InteropServices;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Makes Windows and running browsers let go of what they resolved or connected through the DNS in
/// use before a connect or disconnect. Every member is best-effort: a failure is recorded through
/// DiagnosticWriter.Current and never thrown, so callers outside a try are safe.
/// </summary>
public static class ConnectionFlusher
{
    /// <summary>
    /// The rule names the watchdog script deletes after a crash.
    /// </summary>
    private const string TcpRuleName = "ZentaFen_DoH_Block";
    private const string UdpRuleName = "ZentaFen_DoH_UDP_Block";
    /// <summary>
    /// Public resolvers that browsers pick for their built-in DNS-over-HTTPS.
    /// </summary>
    private const string PublicDohResolvers = "1.1.1.1,1.0.0.1,8.8.8.8,8.8.4.4,9.9.9.9,149.112.112.112,208.67.222.222,208.67.220.220,94.140.14.14,94.140.15.15,2606:4700:4700::1111,2606:4700:4700::1001,2001:4860:4860::8888,2001:4860:4860::8844,2620:fe::fe,2620:fe::9";
    /// <summary>
    /// Process names of the browsers whose policies BrowserDohPolicyManager sets; Yandex Browser's
    /// process is "browser".
    /// </summary>
    private static readonly string[] BrowserProcesses = ["chrome", "msedge", "firefox", "brave", "opera", "browser"];

    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern int DnsFlushResolverCache();
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool RefreshPolicyEx(bool machine, uint options);
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass, uint reserved);
    [DllImport("iphlpapi.dll")]
    private static extern uint SetTcpEntry(ref TcpRow row);

    /// <summary>
    /// MIB_TCPROW; the owner-PID table rows are this followed by the owning PID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TcpRow
    {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
    }

    /// <summary>
    /// Blocks browsers, and only browsers, from reaching public DoH resolvers on port 443 over TCP
    /// and UDP (HTTP/3), so the DNS proxy's own upstream stays reachable whatever it is.
    /// </summary>
    public static void EnableDoHBlock()
    {
        DisableDoHBlock();
        foreach (var program in BrowserExecutables())
        {
            RunNetsh("add", "rule", "name=" + TcpRuleName, "dir=out", "action=block", "protocol=TCP", "remoteport=443", "remoteip=" + PublicDohResolvers, "program=" + program);
            RunNetsh("add", "rule", "name=" + UdpRuleName, "dir=out", "action=block", "protocol=UDP", "remoteport=443", "remoteip=" + PublicDohResolvers, "program=" + program);
        }
    }

    public static void DisableDoHBlock()
    {
        RunNetsh("delete", "rule", "name=" + TcpRuleName);
        RunNetsh("delete", "rule", "name=" + UdpRuleName);
    }

    public static void EnsureLegacyDoHBlockRemovedInBackground() => _ = Task.Run(DisableDoHBlock);

    public static void FlushDnsAndCaches()
    {
        try { DnsFlushResolverCache(); }
        catch (Exception ex) { Failed("dns_flush_failed", ex); }
    }

    /// <summary>
    /// A forced policy refresh signals the group-policy change that browsers listen for; they
    /// re-read their DNS-over-HTTPS policy and drop their host caches with the old configuration.
    /// </summary>
    public static void NotifyBrowsersNetworkChanged()
    {
        try
        {
            // 1 is RP_FORCE. Chromium browsers read HKCU policies, Firefox machine ones as well.
            RefreshPolicyEx(false, 1);
            RefreshPolicyEx(true, 1);
        }
        catch (Exception ex) { Failed("browser_notify_failed", ex); }
    }

    /// <summary>
    /// Resets browsers' established IPv4 TCP connections, opened to addresses the old DNS gave, so
    /// they reconnect to what the new DNS answers. Loopback connections are left alone.
    /// </summary>
    public static void ResetStaleBrowserSockets()
    {
        try
        {
            var browsers = RunningBrowsers(process => (uint)process.Id).ToHashSet();
            if (browsers.Count == 0) return;
            var size = 0;
            // AF_INET and TCP_TABLE_OWNER_PID_CONNECTIONS; the first call only reports the size.
            GetExtendedTcpTable(0, ref size, false, 2, 4, 0);
            var table = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(table, ref size, false, 2, 4, 0) != 0) return;
                var count = Marshal.ReadInt32(table);
                var rowSize = Marshal.SizeOf<TcpRow>() + sizeof(uint);
                var reset = 0;
                for (var i = 0; i < count; i++)
                {
                    var rowAddress = table + sizeof(uint) + i * rowSize;
                    var row = Marshal.PtrToStructure<TcpRow>(rowAddress);
                    var pid = (uint)Marshal.ReadInt32(rowAddress + Marshal.SizeOf<TcpRow>());
                    // 5 is ESTABLISHED; 127.x addresses have 127 in the low byte.
                    if (row.State != 5 || !browsers.Contains(pid) || (row.RemoteAddress & 0xFF) == 127) continue;
                    // 12 is DELETE_TCB, which resets the connection.
                    row.State = 12;
                    if (SetTcpEntry(ref row) == 0) reset++;
                }
                DiagnosticWriter.Current?.Record("browser", "sockets_reset", $"connections={reset}");
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        catch (Exception ex) { Failed("browser_sockets_reset_failed", ex); }
    }

    /// <summary>
    /// Running browsers by their own path, plus the machine-wide installs that exist.
    /// </summary>
    private static IEnumerable<string> BrowserExecutables()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            paths.UnionWith(RunningBrowsers(process => process.MainModule?.FileName).OfType<string>());
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                foreach (var relative in new[] { @"Google\Chrome\Application\chrome.exe", @"Microsoft\Edge\Application\msedge.exe", @"Mozilla Firefox\firefox.exe", @"BraveSoftware\Brave-Browser\Application\brave.exe" })
                    if (root.Length > 0 && File.Exists(Path.Combine(root, relative))) paths.Add(Path.Combine(root, relative));
        }
        catch (Exception ex) { Failed("browser_lookup_failed", ex); }
        return paths;
    }

    /// <summary>
    /// What read gives for each running browser process; a process that cannot be read is skipped.
    /// </summary>
    private static List<T> RunningBrowsers<T>(Func<Process, T> read)
    {
        var result = new List<T>();
        foreach (var process in Process.GetProcesses())
            using (process)
                try { if (BrowserProcesses.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase)) result.Add(read(process)); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        return result;
    }

    private static void RunNetsh(params string[] rule)
    {
        try
        {
            var info = new ProcessStartInfo("netsh.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("advfirewall");
            info.ArgumentList.Add("firewall");
            foreach (var argument in rule) info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить netsh");
            // The output is drained so a full pipe cannot stall netsh; a missing rule on delete is
            // not an error worth recording.
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(10_000)) process.Kill();
        }
        catch (Exception ex) { Failed("firewall_rule_failed", ex); }
    }

    private static void Failed(string code, Exception ex) =>
        DiagnosticWriter.Current?.Record("windows", code, ex.GetType().Name + ": " + ex.Message, "warning");
}
