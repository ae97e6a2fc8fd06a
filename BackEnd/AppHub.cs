/*
 * Serves the back end's entity services to SignalR clients: every hub method, named
 * Entity_Operation, passes its arguments unchanged to one service call and returns that call's
 * task, with no checks of its own. SignalR creates the hub for each invocation, so the scoped
 * services and their DbContext live for one call, while the document lease store is a singleton
 * shared by all connections. Arguments and results cross through HubJson on both ends, which is
 * how order criteria arrive already rebuilt as OrderCriterion values. An exception from a service
 * fails the client's invocation rather than the connection.
 */
using Microsoft.AspNetCore.SignalR;
using Shared.Client.Interfaces;
using Shared.Common;
using Shared.Common.Diagnostics;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Interfaces;

/// <summary>
/// The back end's hub at /hub: each method calls the back end's service for its entity.
/// </summary>
public class AppHub(
    ICustomerService customerService,
    IDocumentService documentService,
    IDocumentLineService documentLineService,
    IDocumentLineAllocationService documentLineAllocationService,
    IDocumentStatusService documentStatusService,
    IDocumentTypeService documentTypeService,
    IDocumentTypeDocumentStatusMappingService mappingService,
    IDocumentLeaseStore documentLeaseStore,
    IDiagnosticsService diagnosticsService) : Hub, IAppHub
{
    /// <summary>
    /// The includes array is forwarded untouched, null included, so what gets loaded is decided by
    /// the service alone.
    /// </summary>
    public Task<Customer?> Customer_FindByIdAsync(Guid id, string[]? includes) => customerService.FindByIdAsync(id, includes);
    public Task<Customer?> Customer_FindByCodeAsync(string code, string[]? includes) => customerService.FindByCodeAsync(code, includes);
    public Task<Customer?> Customer_FindByVatNumberAsync(string vatNumber, string[]? includes) => customerService.FindByVatNumberAsync(vatNumber, includes);
    public Task<List<Customer>> Customer_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted) => customerService.GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<Customer>> Customer_GetAllAsync(CustomerFilter? filter, string[]? includes, bool includeDeleted) => customerService.GetAllAsync(filter, includes, includeDeleted);
    /// <summary>
    /// Pages start at 1, and TotalCount counts the whole list, so with TotalCount 45 and pageSize
    /// 20 a client has 3 pages, the last holding 5 items.
    /// </summary>
    public Task<PaginatedResult<Customer>> Customer_GetPaginatedAsync(int pageNumber, int pageSize, string? search, CustomerFilter? filter, string[]? includes) => customerService.GetPaginatedAsync(pageNumber, pageSize, search, filter, includes);

    /// <summary>
    /// Criteria arrive as member paths and are rebuilt here: PropertyName "Name" becomes e =&gt;
    /// (object)e.Name through Expression.PropertyOrField, a name Customer lacks throws
    /// ArgumentException before the service runs, and a null list stays null through the ?.
    /// operator.
    /// </summary>
    public Task<PaginatedResult<Customer>> Customer_GetPaginated2Async(int pageNumber, int pageSize, string? search, List<SerializableOrderCriterion>? orderCriteria, string[]? includes)
        => customerService.GetPaginated2Async(pageNumber, pageSize, search, orderCriteria?.Select(c => c.ToOrderCriterion<Customer>()).ToList(), includes);

    /// <summary>
    /// These four take OrderCriterion directly; HubJson's converter rebuilt each one from its
    /// member path and direction while reading the message, so the service gets the same kind of
    /// expression that Paginated2 builds above.
    /// </summary>
    public Task<Customer?> Customer_GetFirstAsync(List<OrderCriterion<Customer>>? orderCriteria, string[]? includes) => customerService.GetFirstAsync(orderCriteria, includes);
    public Task<Customer?> Customer_GetLastAsync(List<OrderCriterion<Customer>>? orderCriteria, string[]? includes) => customerService.GetLastAsync(orderCriteria, includes);
    public Task<Customer?> Customer_GetNextAsync(Guid currentId, List<OrderCriterion<Customer>>? orderCriteria, string[]? includes) => customerService.GetNextAsync(currentId, orderCriteria, includes);
    public Task<Customer?> Customer_GetPreviousAsync(Guid currentId, List<OrderCriterion<Customer>>? orderCriteria, string[]? includes) => customerService.GetPreviousAsync(currentId, orderCriteria, includes);
    /// <summary>
    /// The returned customer is written with cycles ignored, so a navigation leading back to an
    /// object already being written comes back as null.
    /// </summary>
    public Task<Customer> Customer_AddAsync(Customer customer) => customerService.AddAsync(customer);
    public Task<Customer> Customer_UpdateAsync(Customer customer) => customerService.UpdateAsync(customer);
    /// <summary>
    /// A bool result: the client's proxy asks SignalR for a bool and casts it in
    /// ResultOf&lt;bool&gt;.
    /// </summary>
    public Task<bool> Customer_DeleteAsync(Customer customer) => customerService.DeleteAsync(customer);
    /// <summary>
    /// Tuple element names don't exist at run time, so the pair is written as the fields Item1 and
    /// Item2, the created count first.
    /// </summary>
    public Task<(int createdCount, int updatedCount)> Customer_SaveManyAsync(List<Customer> customers) => customerService.SaveManyAsync(customers);

    public Task<List<Document>> Document_GetAllAsync(string? search, DocumentFilter? filter, string[]? includes, bool includeDeleted) => documentService.GetAllAsync(search, filter, includes, includeDeleted);
    public Task<int> Document_GetCountAsync(DocumentFilter? filter, string[]? includes, bool includeDeleted) => documentService.GetCountAsync(filter, includes, includeDeleted);
    /// <summary>
    /// Unlike its neighbours this name has no Async suffix; the client's proxy sends exactly the
    /// interface method's name, so the two must stay spelled alike.
    /// </summary>
    public Task<List<Document>> Document_GetDocumentWithRelatedList(Guid id, string[]? includes) => documentService.GetDocumentWithRelatedList(id, includes);
    public Task<DateTime?> Document_GetLastDateAsync(Guid? documentTypeId, Guid? seriesId) => documentService.GetLastDateAsync(documentTypeId, seriesId);
    public Task<DateTime?> Document_GetLastUpdatedAtAsync(Guid? seriesId, Guid? destinationLocationId, bool includeDeleted) => documentService.GetLastUpdatedAtAsync(seriesId, destinationLocationId, includeDeleted);
    public Task<List<Document>> Document_GetUpdatedSinceAsync(DateTime dateTime, Guid? seriesId, Guid? destinationLocationId, string[]? includes, bool includeDeleted) => documentService.GetUpdatedSinceAsync(dateTime, seriesId, destinationLocationId, includes, includeDeleted);
    /// <summary>
    /// Stepping through documents needs both a document type and a series, unlike the paginated and
    /// date lookups, whose ids are nullable.
    /// </summary>
    public Task<Document?> Document_GetFirstAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes) => documentService.GetFirstAsync(documentTypeId, seriesId, orderCriteria, includes);
    public Task<Document?> Document_GetLastAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes) => documentService.GetLastAsync(documentTypeId, seriesId, orderCriteria, includes);
    public Task<Document?> Document_GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes) => documentService.GetNextAsync(documentTypeId, seriesId, currentId, orderCriteria, includes);
    public Task<Document?> Document_GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria, string[]? includes) => documentService.GetPreviousAsync(documentTypeId, seriesId, currentId, orderCriteria, includes);
    /// <summary>
    /// The status is given by its code string rather than by an id, and the result type is a
    /// non-nullable Document.
    /// </summary>
    public Task<Document> Document_SetDocumentStatusAsync(Guid documentId, string documentStatusCode) => documentService.SetDocumentStatusAsync(documentId, documentStatusCode);
    /// <summary>
    /// The whole document graph arrives in one message, so it must fit the hub's receive limit of
    /// 16 × 1024 × 1024 = 16,777,216 bytes; a larger message is rejected before this method runs.
    /// </summary>
    public Task<Document> Document_SaveDocumentAsync(Document document) => documentService.SaveDocumentAsync(document);
    public Task<Document?> Document_FindByRelatedDocumentIdAsync(Guid id, string[]? includes) => documentService.FindByRelatedDocumentIdAsync(id, includes);
    public Task<Document?> Document_FindByIdAsync(Guid id, string[]? includes) => documentService.FindByIdAsync(id, includes);
    public Task<Document?> Document_FindByBarcodeAsync(string barcode, string[]? includes) => documentService.FindByBarcodeAsync(barcode, includes);
    public Task<PaginatedResult<Document>> Document_GetPaginatedAsync(int pageNumber, int pageSize, string? search, string[]? includes) => documentService.GetPaginatedAsync(pageNumber, pageSize, search, includes);
    public Task<PaginatedResult<Document>> Document_GetPaginatedOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, int pageNumber, int pageSize, string? search, string[]? includes) => documentService.GetPaginatedOfTypeAndSeriesAsync(documentTypeId, seriesId, pageNumber, pageSize, search, includes);
    /// <summary>
    /// All documents of a sync share one message and therefore the same 16 MiB limit, which bounds
    /// how many a client can send at once.
    /// </summary>
    public Task<List<Document>> Document_SyncManyAsync(List<Document> documents) => documentService.SyncManyAsync(documents);

    /// <summary>
    /// Lines and their allocations are fetched by parent id, one level at a time: document to
    /// lines, then line to allocations.
    /// </summary>
    public Task<List<DocumentLine>> DocumentLine_GetByDocumentIdAsync(Guid documentId, string[]? includes) => documentLineService.GetByDocumentIdAsync(documentId, includes);
    public Task<DocumentLine?> DocumentLine_AddAsync(DocumentLine documentLine) => documentLineService.AddAsync(documentLine);
    public Task<DocumentLine?> DocumentLine_UpdateAsync(DocumentLine documentLine) => documentLineService.UpdateAsync(documentLine);
    public Task<List<DocumentLineAllocation>> DocumentLineAllocation_GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes) => documentLineAllocationService.GetByDocumentLineIdAsync(documentLineId, includes);

    /// <summary>
    /// Reference lists for statuses, types and their mappings; the type and mapping services also
    /// return what changed since a given time.
    /// </summary>
    public Task<List<DocumentStatus>> DocumentStatus_GetAllAsync(string[]? includes, bool includeDeleted) => documentStatusService.GetAllAsync(includes, includeDeleted);
    public Task<List<DocumentType>> DocumentType_GetAllAsync(string[]? includes, bool includeDeleted) => documentTypeService.GetAllAsync(includes, includeDeleted);
    public Task<List<DocumentType>> DocumentType_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted) => documentTypeService.GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    public Task<List<DocumentTypeDocumentStatusMapping>> DocumentTypeDocumentStatusMapping_GetAllAsync(string[]? includes, bool includeDeleted) => mappingService.GetAllAsync(includes, includeDeleted);
    public Task<List<DocumentTypeDocumentStatusMapping>> DocumentTypeDocumentStatusMapping_GetUpdatedSinceAsync(DateTime dateTime, string[]? includes, bool includeDeleted) => mappingService.GetUpdatedSinceAsync(dateTime, includes, includeDeleted);

    /// <summary>
    /// The lease store is a singleton, so every connection and hub instance sees the same leases,
    /// unlike the scoped services above.
    /// </summary>
    public Task<IReadOnlyCollection<DocumentLease>> DocumentLease_GetActiveAsync() => documentLeaseStore.GetActiveAsync();
    public Task<DocumentLease?> DocumentLease_FindByDocumentIdAsync(Guid documentId) => documentLeaseStore.FindByDocumentIdAsync(documentId);
    /// <summary>
    /// The ttl crosses as a JSON TimeSpan string, for example "00:05:00" for five minutes.
    /// </summary>
    public Task<DocumentLease> DocumentLease_AcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl) => documentLeaseStore.AcquireAsync(documentId, terminalId, ttl);
    /// <summary>
    /// Renew and release take the whole lease back from the client, not just a document id.
    /// </summary>
    public Task<DocumentLease?> DocumentLease_RenewAsync(DocumentLease documentLease, TimeSpan ttl) => documentLeaseStore.RenewAsync(documentLease, ttl);
    public Task<bool> DocumentLease_ReleaseAsync(DocumentLease documentLease) => documentLeaseStore.ReleaseAsync(documentLease);
    public Task<DocumentLease> DocumentLease_ForceAcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl) => documentLeaseStore.ForceAcquireAsync(documentId, terminalId, ttl);

    /// <summary>
    /// Returns a plain Task, so the client only awaits completion and no value crosses back.
    /// </summary>
    public Task Diagnostics_LogPerfTraceAsync(PerfTrace.PerfTraceResult perfTrace) => diagnosticsService.LogPerfTraceAsync(perfTrace);
}
