/*
 * Caches hub replies in IMemoryCache under keys built from entity type, operation, includes and
 * deleted flag.
 */
using Microsoft.Extensions.Caching.Memory;
using Shared.Client.Interfaces;

namespace Shared.Client;

public class ServiceCache(IMemoryCache memoryCache) : IServiceCache
{
    public string BuildCacheKey<T>(string operation, string[]? includes, bool includeDeleted)
    {
        // Include order counts: ["A","B"] and ["B","A"] give different keys.
        return $"{typeof(T).FullName}:{operation}:{string.Join(',', includes ?? [])}:{includeDeleted}";
    }

    public async Task<T> GetOrCreateAsync<T>(string key, TimeSpan? ttl, Func<ICacheEntry, Task<T>> factory)
    {
        return (await memoryCache.GetOrCreateAsync(key, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = ttl;
            return factory(entry);
        }))!;
    }
}
