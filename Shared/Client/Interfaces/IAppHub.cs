/*
 * Declares the hub contract both ends compile against: AppHub implements it on the server, so the
 * compiler keeps names and parameters aligned there, and ApiClient's DispatchProxy implements it
 * on the client by sending each call's method name with its arguments in order. For a Task<T>
 * method the proxy asks SignalR for a result of type T and casts it; for a plain Task it returns
 * the invocation itself. Every argument and result passes through HubJson, so each type used here
 * must serialize with those options.
 */
using Shared.Common;
using Shared.Common.Diagnostics;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Client.Interfaces;

/// <summary>
/// The back end's hub as the client services call it: one method a hub method, of the same name.
/// </summary>
public interface IAppHub
{
    /// <summary>
    /// A nullable result means a lookup that finds nothing comes back as null, which the proxy's
    /// cast passes through for reference types.
    /// </summary>
    Task<Customer?> Customer_FindByIdAsync(Guid id, string[]? includes);
    Task<Customer?> Customer_FindByCodeAsync(string code, string[]? includes);
    Task<Customer?> Customer_FindByVatNumberAsync(string vatNumber, string[]? includes);
    Task<List<Customer>> Customer_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted);
    Task<List<Customer>> Customer_GetAllAsync(CustomerFilter? filter, string[]? includes, bool includeDeleted);
    Task<PaginatedResult<Customer>> Customer_GetPaginatedAsync(int pageNumber, int pageSize, string? search, CustomerFilter? filter, string[]? includes);
    /// <summary>
    /// The only method taking SerializableOrderCriterion directly; the hub rebuilds the expressions
    /// itself, so a client sends member paths such as "Name" without building an expression.
    /// </summary>
    Task<PaginatedResult<Customer>> Customer_GetPaginated2Async(int pageNumber, int pageSize, string? search, List<SerializableOrderCriterion>? orderCriteria, string[]? includes);
    /// <summary>
    /// OrderCriterion arguments go through HubJson's converter, which turns each key selector into
    /// a member path while writing; a selector that calls a method, such as c =&gt;
    /// c.Name.ToUpper(), fails the call with ArgumentException on the client before anything is
    /// sent.
    /// </summary>
    Task<Customer?> Customer_GetFirstAsync(List<OrderCriterion<Customer>>? orderCriteria, string[]? includes);
    Task<Customer?> Customer_GetLastAsync(List<OrderCriterion<Customer>>? orderCriteria, string[]? includes);
    Task<Customer?> Customer_GetNextAsync(Guid currentId, List<OrderCriterion<Customer>>? orderCriteria, string[]? includes);
    Task<Customer?> Customer_GetPreviousAsync(Guid currentId, List<OrderCriterion<Customer>>? orderCriteria, string[]? includes);
    Task<Customer> Customer_AddAsync(Customer customer);
    Task<Customer> Customer_UpdateAsync(Customer customer);
    Task<bool> Customer_DeleteAsync(Customer customer);
    /// <summary>
    /// The element names are for the compiler only; on the wire the pair travels positionally, the
    /// created count first.
    /// </summary>
    Task<(int createdCount, int updatedCount)> Customer_SaveManyAsync(List<Customer> customers);

    Task<List<Document>> Document_GetAllAsync(string? search, DocumentFilter? filter, string[]? includes, bool includeDeleted);
    Task<int> Document_GetCountAsync(DocumentFilter? filter, string[]? includes, bool includeDeleted);
    Task<List<Document>> Document_GetDocumentWithRelatedList(Guid id, string[]? includes);
    Task<DateTime?> Document_GetLastDateAsync(Guid? documentTypeId, Guid? seriesId);
    Task<DateTime?> Document_GetLastUpdatedAtAsync(Guid? seriesId, Guid? destinationLocationId, bool includeDeleted);
    Task<List<Document>> Document_GetUpdatedSinceAsync(DateTime dateTime, Guid? seriesId, Guid? destinationLocationId, string[]? includes, bool includeDeleted);
    Task<Document?> Document_GetFirstAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes);
    Task<Document?> Document_GetLastAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes);
    Task<Document?> Document_GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes);
    Task<Document?> Document_GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes);
    Task<Document> Document_SetDocumentStatusAsync(Guid documentId, string documentStatusCode);
    /// <summary>
    /// The server accepts messages of up to 16 MiB, so a document with all its lines and
    /// allocations must fit in that.
    /// </summary>
    Task<Document> Document_SaveDocumentAsync(Document document);
    Task<Document?> Document_FindByRelatedDocumentIdAsync(Guid id, string[]? includes);
    Task<Document?> Document_FindByIdAsync(Guid id, string[]? includes);
    Task<Document?> Document_FindByBarcodeAsync(string barcode, string[]? includes);
    /// <summary>
    /// The pageNumber starts at 1, as PaginatedResult defines.
    /// </summary>
    Task<PaginatedResult<Document>> Document_GetPaginatedAsync(int pageNumber, int pageSize, string? search, string[]? includes);
    Task<PaginatedResult<Document>> Document_GetPaginatedOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, int pageNumber, int pageSize, string? search, string[]? includes);
    Task<List<Document>> Document_SyncManyAsync(List<Document> documents);

    Task<List<DocumentLine>> DocumentLine_GetByDocumentIdAsync(Guid documentId, string[]? includes);
    Task<DocumentLine?> DocumentLine_AddAsync(DocumentLine documentLine);
    Task<DocumentLine?> DocumentLine_UpdateAsync(DocumentLine documentLine);
    Task<List<DocumentLineAllocation>> DocumentLineAllocation_GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes);

    Task<List<DocumentStatus>> DocumentStatus_GetAllAsync(string[]? includes, bool includeDeleted);
    Task<List<DocumentType>> DocumentType_GetAllAsync(string[]? includes, bool includeDeleted);
    Task<List<DocumentType>> DocumentType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted);
    Task<List<DocumentTypeDocumentStatusMapping>> DocumentTypeDocumentStatusMapping_GetAllAsync(string[]? includes, bool includeDeleted);
    Task<List<DocumentTypeDocumentStatusMapping>> DocumentTypeDocumentStatusMapping_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted);

    /// <summary>
    /// Leases live in the server's singleton store, so every terminal's connection sees the same
    /// set.
    /// </summary>
    Task<IReadOnlyCollection<DocumentLease>> DocumentLease_GetActiveAsync();
    Task<DocumentLease?> DocumentLease_FindByDocumentIdAsync(Guid documentId);
    Task<DocumentLease> DocumentLease_AcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl);
    /// <summary>
    /// The TimeSpan crosses as a string, for example "00:00:30" for thirty seconds.
    /// </summary>
    Task<DocumentLease?> DocumentLease_RenewAsync(DocumentLease documentLease, TimeSpan ttl);
    Task<bool> DocumentLease_ReleaseAsync(DocumentLease documentLease);
    Task<DocumentLease> DocumentLease_ForceAcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl);

    /// <summary>
    /// A non-generic Task: the proxy returns the invocation task without going through ResultOf.
    /// </summary>
    Task Diagnostics_LogPerfTraceAsync(PerfTrace.PerfTraceResult perfTrace);
}
