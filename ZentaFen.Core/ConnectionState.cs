/*
 * Enumerates connection states, from disconnected through proxy startup and connection to DNS
 * restoration and failures.
 */
namespace ZentaFen.Core;

public enum ConnectionState
{
    Disconnected,
    Checking,
    StartingProxy,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    RestoringDns,
    RecoveringAfterSleep,
    Error,
    SystemDns,
    RestoreFailed
}
