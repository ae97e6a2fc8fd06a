/*
 * Lists document types from a cache entry keyed by includes and includeDeleted, calling the hub
 * only when that entry is missing and storing an empty list for a null result.
 * GetUpdatedSinceAsync bypasses the cache and calls the hub every time.
 */
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Shared.Client.Services;

public class ApiDocumentTypeService : IDocumentTypeService
{
    private readonly IServiceCache _cache;
    private readonly IApiClient _apiClient;

    public ApiDocumentTypeService(IApiClient apiClient, IServiceCache cache)
    {
        _apiClient = apiClient;
        _cache = cache;
    }

    public async Task<List<DocumentType>> GetAllAsync(string[]? includes = null, bool includeDeleted = false)
    {
        // Cache key includes includeDeleted to keep active-only and all-results lists separate.
        var key = _cache.BuildCacheKey<DocumentType>("GetAll", includes, includeDeleted);
        return (await _cache.GetOrCreateAsync(key, ttl: null, factory: async _ =>
        {
            var result = await _apiClient.Hub.DocumentType_GetAllAsync(includes, includeDeleted)
                .ConfigureAwait(false);
            return result ?? new List<DocumentType>();
        }).ConfigureAwait(false)).ToList();
    }

    public async Task<List<DocumentType>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false)
    {
        // Changes since a time are always read from the hub, not from the cached list.
        return await _apiClient.Hub.DocumentType_GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    }
}
