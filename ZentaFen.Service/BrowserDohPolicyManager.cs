using Microsoft.Win32;
using ZentaFen.Core;

namespace ZentaFen.Service;

/// <summary>
/// Turns off browsers' built-in DNS-over-HTTPS by policy while connected, so they resolve through
/// the system DNS. The keys are the ones the watchdog script removes after a crash. Best-effort:
/// failures are recorded, never thrown.
/// </summary>
public static class BrowserDohPolicyManager
{
    /// <summary>
    /// Each entry is a policy path under HKCU\SOFTWARE\Policies that receives DnsOverHttpsMode=off.
    /// </summary>
    private static readonly string[] ChromiumPolicyKeys = ["Google\\Chrome", "Microsoft\\Edge", "YandexBrowser", "Yandex\\YandexBrowser", "BraveSoftware\\Brave", "BraveSoftware\\Brave-Browser", "Opera Software"];
    private const string FirefoxDohKey = @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS";

    public static void ApplyPolicies()
    {
        try
        {
            // A failure on one key stops the rest of the loop and the Firefox step. Keys already
            // written stay set until RemovePolicies runs.
            foreach (var browser in ChromiumPolicyKeys)
            {
                // CreateSubKey opens an existing key or creates a missing one, so repeated
                // connects do not fail here.
                using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Policies\" + browser);
                key.SetValue("DnsOverHttpsMode", "off", RegistryValueKind.String);
            }
            using var firefox = Registry.CurrentUser.CreateSubKey(FirefoxDohKey);
            // Firefox's DNSOverHTTPS policy takes Enabled as a DWORD, and 0 turns it off.
            firefox.SetValue("Enabled", 0, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            DiagnosticWriter.Current?.Record("browser", "doh_policy_apply_failed", ex.GetType().Name + ": " + ex.Message, "warning");
        }
    }

    public static void RemovePolicies()
    {
        try
        {
            foreach (var browser in ChromiumPolicyKeys)
            {
                // Only the values are deleted. Keys created by ApplyPolicies stay, and a key that
                // does not exist is skipped.
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Policies\" + browser, writable: true);
                key?.DeleteValue("DnsOverHttpsMode", throwOnMissingValue: false);
            }
            using var firefox = Registry.CurrentUser.OpenSubKey(FirefoxDohKey, writable: true);
            firefox?.DeleteValue("Enabled", throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            DiagnosticWriter.Current?.Record("browser", "doh_policy_remove_failed", ex.GetType().Name + ": " + ex.Message, "warning");
        }
    }
}
