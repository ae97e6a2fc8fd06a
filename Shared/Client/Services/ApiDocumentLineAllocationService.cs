/*
 * Sends a line id and optional includes to the hub and returns its allocation list, with no
 * caching and no entity events.
 */
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Shared.Client.Services;

/// <summary>
/// Read-only access to the allocations of one document line.
/// </summary>
public class ApiDocumentLineAllocationService : IDocumentLineAllocationService
{
    private readonly IApiClient _apiClient;

    public ApiDocumentLineAllocationService(IApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<List<DocumentLineAllocation>> GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes = null)
    {
        // The hub's list is returned as is; unlike the cached services, a null reply is not turned
        // into an empty list.
        return await _apiClient.Hub.DocumentLineAllocation_GetByDocumentLineIdAsync(documentLineId, includes);
    }
}
