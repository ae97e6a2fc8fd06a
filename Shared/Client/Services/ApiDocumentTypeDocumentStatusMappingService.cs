/*
 * Serves document-type-to-status mappings from a list cached through the shared service cache,
 * keyed by includes and includeDeleted and loaded from the hub on a miss. Lookup by id and
 * filtering by document type run in memory on the non-deleted cached list. GetUpdatedSinceAsync
 * skips the cache and always asks the hub, so it can see changes the cached list does not yet
 * hold.
 */
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Shared.Client.Services;

public class ApiDocumentTypeDocumentStatusMappingService: IDocumentTypeDocumentStatusMappingService
{
    private readonly IApiClient _apiClient;
    private readonly IServiceCache _cache;

    public ApiDocumentTypeDocumentStatusMappingService(IApiClient apiClient, IServiceCache cache)
    {
        _apiClient = apiClient;
        _cache = cache;
    }

    public async Task<DocumentTypeDocumentStatusMapping> FindByIdAsync(Guid id, string[]? includes = null)
    {
        var all = await GetAllCachedAsync(includes);
        // Returns null when no cached mapping has this id, including a mapping present only in the
        // list that holds deleted ones.
        return all.FirstOrDefault(mapping => mapping.Id == id);
    }

    public async Task<List<DocumentTypeDocumentStatusMapping>> GetAllAsync(string[]? includes = null, bool includeDeleted = false)
    {
        return (await GetAllCachedAsync(includes, includeDeleted)).ToList();
    }

    public async Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null)
    {
        var all = await GetAllCachedAsync(includes);
        // Filters in memory and returns a new list, which is empty when the type has no mappings.
        return all.Where(c => c.DocumentTypeId == documentTypeId).ToList();
    }

    public async Task<List<DocumentTypeDocumentStatusMapping>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false)
    {
        // Not cached: every call goes to the hub with the given time.
        return await _apiClient.Hub.DocumentTypeDocumentStatusMapping_GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    }

    private async Task<List<DocumentTypeDocumentStatusMapping>> GetAllCachedAsync(string[]? includes = null, bool includeDeleted = false)
    {
        // Different includes sets or includeDeleted values give different keys, so each
        // combination is loaded and cached on its own.
        var key = _cache.BuildCacheKey<DocumentTypeDocumentStatusMapping>("GetAll", includes, includeDeleted);
        return await _cache.GetOrCreateAsync(key, ttl: null, factory: async _ =>
        {
            var result = await _apiClient.Hub.DocumentTypeDocumentStatusMapping_GetAllAsync(includes, includeDeleted)
                .ConfigureAwait(false);
            // A null hub result is replaced by an empty list so that every caller can filter it
            // safely.
            return result ?? new List<DocumentTypeDocumentStatusMapping>();
        }).ConfigureAwait(false);
    }
}
