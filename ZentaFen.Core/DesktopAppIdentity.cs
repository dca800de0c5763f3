/*
 * Exposes a single public constant string, AppId, for the desktop application.
 */
namespace ZentaFen.Core;

public static class DesktopAppIdentity
{
    public const string AppId = "ZentaFen.Dns.Desktop";
}
