using System.Threading.Tasks;

namespace ZentaFen.Core;

/// <summary>
/// Абстракция хранилища токенов для кросс-платформы.
/// </summary>
public interface ISessionStore
{
    Task<SessionTokens?> LoadAsync();
    Task SaveAsync(SessionTokens tokens);
    Task ClearAsync();
    /// <summary>
    /// Defaults to null; stores without an instance id need not override it.
    /// </summary>
    Task<string?> GetClientInstanceIdAsync() => Task.FromResult<string?>(null);
}
