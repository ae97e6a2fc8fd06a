using Shared.Common;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface IDocumentService
{
    Task<List<Document>> GetAllAsync(string? search = null, DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<int> GetCountAsync(DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false);

    /// <summary>
    /// The document first, then the documents whose related document it is.
    /// </summary>
    Task<List<Document>> GetDocumentWithRelatedList(Guid id, string[]? includes = null);

    /// <summary>
    /// The latest Date among the documents of the type and series; null when there are none.
    /// </summary>
    Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId);

    Task<DateTime?> GetLastUpdatedAtAsync(Guid? seriesId = null, Guid? destinationLocationId = null, bool includeDeleted = false);
    Task<List<Document>> GetUpdatedSinceAsync(DateTime dateTime, Guid? seriesId, Guid? destinationLocationId = null, string[]? includes = null, bool includeDeleted = false);
    Task<Document?> GetFirstAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);
    Task<Document?> GetLastAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);
    Task<Document?> GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);
    Task<Document?> GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null);

    /// <summary>
    /// Throws when no status has the code.
    /// </summary>
    Task<Document> SetDocumentStatusAsync(Guid documentId, string documentStatusCode);

    /// <summary>
    /// Saves the document, its lines and their allocations in one transaction.
    /// </summary>
    Task<Document> SaveDocumentAsync(Document document);

    Task<Document?> FindByRelatedDocumentIdAsync(Guid id, string[]? includes = null);
    Task<Document?> FindByIdAsync(Guid id, string[]? includes = null);
    Task<Document?> FindByBarcodeAsync(string barcode, string[]? includes = null);
    Task<PaginatedResult<Document>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, string[]? includes = null);
    Task<PaginatedResult<Document>> GetPaginatedOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, int pageNumber, int pageSize, string? search = null, string[]? includes = null);
    Task<List<Document>> SyncManyAsync(List<Document> documents);
}
