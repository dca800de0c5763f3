namespace ZentaFen.Protection;

/// <summary>A program whose connections the baseline blocks for one user.</summary>
public sealed record ProtectedTarget(string Path);

/// <summary>An address the protected programs may still reach while permitted.</summary>
public sealed record Gateway(string Ip);

/// <summary>What an armed protection covers.</summary>
public sealed record ProtectionArm(ProtectedTarget[] Targets);

/// <summary>The protection saved across restarts, so its persistent filters can be found and removed.</summary>
public sealed record PersistedProtection(ProtectionArm Arm, string UserSid);

/// <summary>The route a route probe checks.</summary>
public sealed record RoutePolicy;
