/*
 * Declares the contracts the protection code depends on: closing protected targets for a SID,
 * checking a route policy, and a disposable filter with baseline and gateway-permit operations.
 */
namespace ZentaFen.Protection;

public interface IProtectedProcessControl { Task<int> CloseAsync(ProtectedTarget[] targets, string sid, CancellationToken ct); }
public interface IRouteProbe { Task CheckAsync(RoutePolicy policy, CancellationToken ct); }
public interface IProtectionFilter : IDisposable { void InstallBaseline(ProtectedTarget[] targets, string sid); void Permit(Gateway[] gateways); void Revoke(); bool VerifyBaseline(); void RemoveBaseline(); }
