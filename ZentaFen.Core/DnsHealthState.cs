/*
 * Enumerates DNS health outcomes, from healthy through specific failure causes to recovering.
 */
namespace ZentaFen.Core;

public enum DnsHealthState { Unknown, Healthy, Checking, Degraded, AdapterDnsMismatch, LocalProxyUnavailable, ServerUnavailable, SystemResolverUnavailable, AccessDenied, Recovering }
