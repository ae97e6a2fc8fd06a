using Microsoft.Extensions.Caching.Memory;

namespace Shared.Client.Interfaces;

/// <summary>
/// The client services' cache of hub replies.
/// </summary>
public interface IServiceCache
{
    string BuildCacheKey<T>(string operation, string[]? includes, bool includeDeleted);

    /// <summary>
    /// The cached value of the key, else the factory's, kept for ttl (a null ttl: no expiry).
    /// </summary>
    Task<T> GetOrCreateAsync<T>(string key, TimeSpan? ttl, Func<ICacheEntry, Task<T>> factory);
}
