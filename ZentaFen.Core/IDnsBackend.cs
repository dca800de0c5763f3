/*
 * Declares one async request-response method with a 5000 ms default timeout and cancellation.
 */
namespace ZentaFen.Core;

public interface IDnsBackend
{
    Task<BackendResponse> SendAsync(BackendRequest request, int timeoutMs = 5000, CancellationToken ct = default);
}
