namespace ZentaFen.Core;

public static class ResilientHttp
{
    /// <summary>
    /// A client whose whole request, body included, must finish within the given timeout; the
    /// caller owns and disposes it.
    /// </summary>
    public static HttpClient CreateClient(TimeSpan timeout) => new() { Timeout = timeout };
}
