/*
 * Serves document statuses from a list cached through the shared service cache and loaded from the
 * hub when the cache has no entry. GetAllAsync and FindByCodeAsync both read that list, so a code
 * lookup makes no hub call of its own once the list is cached.
 */
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Shared.Client.Services;

public class ApiDocumentStatusService : IDocumentStatusService
{
    private readonly IApiClient _apiClient;
    private readonly IServiceCache _cache;

    public ApiDocumentStatusService(IApiClient apiClient, IServiceCache cache)
    {
        _apiClient = apiClient;
        _cache = cache;
    }

    public async Task<DocumentStatus> FindByCodeAsync(string code, string[] includes = null)
    {
        var all = await GetAllCachedAsync(includes);
        // Searches only the non-deleted list cached for these includes. It returns the first
        // status with a matching code, or null when none matches.
        return all.FirstOrDefault(ds => ds.Code == code);
    }

    public async Task<List<DocumentStatus>> GetAllAsync(string[]? includes = null, bool includeDeleted = false)
    {
        // ToList returns a new list, so callers who change it do not change the cached one.
        return (await GetAllCachedAsync(includes, includeDeleted)).ToList();
    }

    private async Task<List<DocumentStatus>> GetAllCachedAsync(string[]? includes = null, bool includeDeleted = false)
    {
        // Include `includeDeleted` in the cache key so we don't accidentally mix results.
        var key = _cache.BuildCacheKey<DocumentStatus>("GetAll", includes, includeDeleted);
        return await _cache.GetOrCreateAsync(key, ttl: null, factory: async _ =>
        {
            var result = await _apiClient.Hub.DocumentStatus_GetAllAsync(includes, includeDeleted)
                .ConfigureAwait(false);
            // A null hub result is cached as an empty list, so FirstOrDefault and ToList on the
            // cached value never meet null.
            return result ?? new List<DocumentStatus>();
        }).ConfigureAwait(false);
    }
}
