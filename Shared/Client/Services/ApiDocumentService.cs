/*
 * Gives client code document queries, navigation and saving through the API client's hub. Most
 * methods forward their arguments and return the hub's result unchanged. The two write paths, a
 * status change and a save, also raise an entity event on the shared event store after the hub
 * returns. SaveDocumentAsync uses the document's Id to choose between a created and an updated
 * event. First, last, next and previous navigation, and one of the paged queries, are scoped to a
 * document type and series.
 */
using Shared.Client.Interfaces;
using Shared.Common;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Client.Services;

public class ApiDocumentService : IDocumentService
{
    private readonly IApiClient _apiClient;
    private readonly IEntityEventStore _entityEventStore;

    public ApiDocumentService(IApiClient apiClient, IEntityEventStore entityEventStore)
    {
        _apiClient = apiClient;
        _entityEventStore = entityEventStore;
    }

    public async Task<List<Document>> GetAllAsync(
        string? search = null,
        DocumentFilter? filter = null,
        string[]? includes = null,
        bool includeDeleted = false)
    {
        return await _apiClient.Hub.Document_GetAllAsync(search, filter, includes, includeDeleted);
    }

    public async Task<int> GetCountAsync(
        DocumentFilter? filter = null,
        string[]? includes = null,
        bool includeDeleted = false)
    {
        return await _apiClient.Hub.Document_GetCountAsync(filter, includes, includeDeleted);
    }

    /// <summary>
    /// Returns a list, not a single document, for the given id.
    /// </summary>
    public async Task<List<Document>> GetDocumentWithRelatedList(
        Guid id,
        string[]? includes = null)
    {
        return await _apiClient.Hub.Document_GetDocumentWithRelatedList(id, includes);
    }

    public async Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId)
    {
        return await _apiClient.Hub.Document_GetLastDateAsync(documentTypeId, seriesId);
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(
        Guid? seriesId = null,
        Guid? destinationLocationId = null,
        bool includeDeleted = false)
    {
        return await _apiClient.Hub.Document_GetLastUpdatedAtAsync(seriesId, destinationLocationId, includeDeleted);
    }

    public async Task<List<Document>> GetUpdatedSinceAsync(
        DateTime dateTime,
        Guid? seriesId,
        Guid? destinationLocationId = null,
        string[]? includes = null,
        bool includeDeleted = false)
    {
        return await _apiClient.Hub.Document_GetUpdatedSinceAsync(dateTime, seriesId, destinationLocationId, includes, includeDeleted);
    }

    /// <summary>
    /// First and last are scoped to one document type and series; their order criteria are sent
    /// without conversion.
    /// </summary>
    public async Task<Document> GetFirstAsync(Guid documentTypeId, Guid seriesId,
        List<OrderCriterion<Document>>? orderCriteria = null,
        string[]? includes = null)
    {
        return await _apiClient.Hub.Document_GetFirstAsync(documentTypeId, seriesId, orderCriteria, includes);
    }

    public async Task<Document> GetLastAsync(Guid documentTypeId, Guid seriesId,
        List<OrderCriterion<Document>>? orderCriteria = null,
        string[]? includes = null)
    {
        return await _apiClient.Hub.Document_GetLastAsync(documentTypeId, seriesId, orderCriteria, includes);
    }

    /// <summary>
    /// The current document's id is sent along with its type and series so the hub can find its
    /// neighbour in that sequence.
    /// </summary>
    public async Task<Document> GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>> orderCriteria = null, string[] includes = null)
    {
        return await _apiClient.Hub.Document_GetNextAsync(documentTypeId, seriesId, currentId, orderCriteria, includes);
    }
    
    public async Task<Document> GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>> orderCriteria = null, string[] includes = null)
    {
        return await _apiClient.Hub.Document_GetPreviousAsync(documentTypeId, seriesId, currentId, orderCriteria, includes);
    }

    public async Task<Document> SetDocumentStatusAsync(Guid documentId, string documentStatusCode)
    {
        // The status is given by code, not by id.
        var result = await _apiClient.Hub.Document_SetDocumentStatusAsync(documentId, documentStatusCode);
        // A status change counts as an update, so listeners get the document as returned by the
        // hub.
        _entityEventStore.Raise(new EntityUpdatedEvent<Document>(result));
        return result;
    }

    public async Task<Document> SaveDocumentAsync(Document document)
    {
        // Newness is read before the hub call, so the event choice depends on the document as the
        // caller sent it. A document with no Id gets a created event; any other gets an updated
        // event.
        var isNew = document.Id == null;
        var result = await _apiClient.Hub.Document_SaveDocumentAsync(document);
        if (isNew)
        {
            _entityEventStore.Raise(new EntityCreatedEvent<Document>(result));
        }
        else
        {
            _entityEventStore.Raise(new EntityUpdatedEvent<Document>(result));
        }
        return result;
    }
    
    public async Task<Document> FindByRelatedDocumentIdAsync(Guid id, string[] includes = null)
    {
        return await _apiClient.Hub.Document_FindByRelatedDocumentIdAsync(id, includes);
    }

    public async Task<Document?> FindByIdAsync(Guid id, string[]? includes = null)
    {
        return await _apiClient.Hub.Document_FindByIdAsync(id, includes);
    }

    public async Task<Document?> FindByBarcodeAsync(string barcode, string[]? includes = null)
    {
        return await _apiClient.Hub.Document_FindByBarcodeAsync(barcode, includes);
    }

    public async Task<PaginatedResult<Document>> GetPaginatedAsync(int pageNumber, int pageSize,
        string? search = null,
        string[]? includes = null)
    {
        return await _apiClient.Hub.Document_GetPaginatedAsync(pageNumber, pageSize,
            search, includes);
    }

    /// <summary>
    /// Type and series are nullable here, unlike in first, last, next and previous navigation.
    /// </summary>
    public async Task<PaginatedResult<Document>> GetPaginatedOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, int pageNumber, int pageSize,
        string search = null,
        string[]? includes = null)
    {
        return await _apiClient.Hub.Document_GetPaginatedOfTypeAndSeriesAsync(documentTypeId, seriesId, pageNumber, pageSize,
            search, includes);
    }
    
    public async Task<List<Document>> SyncManyAsync(
        List<Document> documents)
    {
        // The synced list returned by the hub goes straight back to the caller, and no entity
        // event is raised for it.
        return await _apiClient.Hub.Document_SyncManyAsync(documents);
    }
}
