/*
 * Stores and queries documents through the document repository, and saves a document together with
 * its lines and their allocations as one unit. SaveDocumentAsync writes the parent before its
 * children inside a transaction that it begins or joins, creates any new lots that allocations
 * point to, reloads the stored graph, then raises a created or updated entity event. The
 * navigation reads wrap the repository's first, last, next and previous queries in a type and
 * series filter, and a status change resolves the status by its code through the status service.
 */
using Shared.Common;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Documents with their lines and allocations. First, last, next, previous and the page of a type
/// and series are scoped to that type and series; a null type or series leaves that scope open.
/// </summary>
public class DBDocumentService : DBBaseEntityService<Document>, IDocumentService
{
    /// <summary>
    /// Include paths for the reload after a save, so that the returned document carries its lines
    /// and their allocations.
    /// </summary>
    private static readonly string[] LinesAndAllocations = ["DocumentLines", "DocumentLines.DocumentLineAllocations"];

    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentLineRepository _documentLineRepository;
    private readonly IDocumentLineAllocationRepository _documentLineAllocationRepository;
    private readonly IDocumentStatusService _documentStatusService;
    private readonly ILotRepository _lotRepository;

    public DBDocumentService(
        AppDbContext dbContext,
        IDocumentRepository documentRepository,
        IDocumentLineRepository documentLineRepository,
        IDocumentLineAllocationRepository documentLineAllocationRepository,
        IDocumentStatusService documentStatusService,
        ILotRepository lotRepository,
        IEntityEventStore entityEventStore)
        : base(dbContext, documentRepository, entityEventStore)
    {
        _documentRepository = documentRepository;
        _documentLineRepository = documentLineRepository;
        _documentLineAllocationRepository = documentLineAllocationRepository;
        _documentStatusService = documentStatusService;
        _lotRepository = lotRepository;
    }

    public async Task<List<Document>> GetAllAsync(string? search = null, DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await _documentRepository.GetAllAsync(search, filter, includes, includeDeleted);
    }

    public async Task<int> GetCountAsync(DocumentFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await _documentRepository.GetCountAsync(filter, includeDeleted);
    }

    public async Task<List<Document>> GetDocumentWithRelatedList(Guid id, string[]? includes = null)
    {
        // The found document comes first, followed by every document whose RelatedDocumentId is
        // id; a missing document gives an empty list and the related documents are not queried.
        var document = await FindByIdAsync(id, includes);
        if (document == null)
            return [];

        return [document, .. await _documentRepository.GetAllAsync(new DocumentFilter { RelatedDocumentId = id }, includes)];
    }

    public async Task<DateTime?> GetLastDateAsync(Guid? documentTypeId, Guid? seriesId)
    {
        // The first document by Date descending is the latest, so its Date is returned; the result
        // is null when no document matches the filter.
        var latest = await _documentRepository.GetFirstAsync(
            new DocumentFilter { DocumentTypeId = documentTypeId, SeriesId = seriesId },
            [new OrderCriterion<Document>(d => d.Date, SortDirection.Desc)]);
        return latest?.Date;
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(Guid? seriesId = null, Guid? destinationLocationId = null, bool includeDeleted = false)
    {
        return await _documentRepository.GetLastUpdatedAtAsync(
            new DocumentFilter { SeriesId = seriesId, DestinationLocationId = destinationLocationId }, includeDeleted);
    }

    public async Task<List<Document>> GetUpdatedSinceAsync(DateTime dateTime, Guid? seriesId, Guid? destinationLocationId = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await _documentRepository.GetUpdatedSinceAsync(
            dateTime, new DocumentFilter { SeriesId = seriesId, DestinationLocationId = destinationLocationId }, includes, includeDeleted);
    }

    public async Task<Document?> GetFirstAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        // Both ids are required here, so the scope is always one type and one series;
        // orderCriteria and includes are passed through unchanged.
        return await _documentRepository.GetFirstAsync(OfTypeAndSeries(documentTypeId, seriesId), orderCriteria, includes);
    }

    public async Task<Document?> GetLastAsync(Guid documentTypeId, Guid seriesId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        return await _documentRepository.GetLastAsync(OfTypeAndSeries(documentTypeId, seriesId), orderCriteria, includes);
    }

    public async Task<Document?> GetNextAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        // currentId is the document to step from, and the repository picks its neighbour within
        // the same type and series.
        return await _documentRepository.GetNextAsync(currentId, OfTypeAndSeries(documentTypeId, seriesId), orderCriteria, includes);
    }

    public async Task<Document?> GetPreviousAsync(Guid documentTypeId, Guid seriesId, Guid currentId, List<OrderCriterion<Document>>? orderCriteria = null, string[]? includes = null)
    {
        return await _documentRepository.GetPreviousAsync(currentId, OfTypeAndSeries(documentTypeId, seriesId), orderCriteria, includes);
    }

    public async Task<Document> SetDocumentStatusAsync(Guid documentId, string documentStatusCode)
    {
        // The status is resolved before the document, so an unknown code throws even when the
        // document is also missing; either miss throws InvalidOperationException.
        var documentStatus = await _documentStatusService.FindByCodeAsync(documentStatusCode)
            ?? throw new InvalidOperationException($"No document status has the code '{documentStatusCode}'.");
        var document = await FindByIdAsync(documentId)
            ?? throw new InvalidOperationException("Document not found.");

        // Only the status id changes; the inherited UpdateAsync writes the document, and its
        // result is returned.
        document.DocumentStatusId = documentStatus.Id;
        return await UpdateAsync(document);
    }

    public async Task<Document> SaveDocumentAsync(Document document)
    {
        // Read before saving, because the save gives the document its Id.
        var isNew = document.Id == null;

        var result = await _saveDocumentAsync(document);

        // When this method began the transaction, the event follows the commit; when a caller's
        // transaction was joined, the event is raised before that caller commits; a failed save
        // throws before any event is raised.
        if (isNew)
            await _entityEventStore.Raise(new EntityCreatedEvent<Document>(result));
        else
            await _entityEventStore.Raise(new EntityUpdatedEvent<Document>(result));

        return result;
    }

    public async Task<Document?> FindByRelatedDocumentIdAsync(Guid id, string[]? includes = null)
    {
        // No order criteria are given, so when several documents are related, the one returned is
        // whichever the repository puts first.
        return await _documentRepository.GetFirstAsync(new DocumentFilter { RelatedDocumentId = id }, null, includes);
    }

    public async Task<Document?> FindByBarcodeAsync(string barcode, string[]? includes = null)
    {
        return await _documentRepository.GetFirstAsync(new DocumentFilter { Barcode = barcode }, null, includes);
    }

    public async Task<PaginatedResult<Document>> GetPaginatedOfTypeAndSeriesAsync(Guid? documentTypeId, Guid? seriesId, int pageNumber, int pageSize, string? search = null, string[]? includes = null)
    {
        var filter = new DocumentFilter { DocumentTypeId = documentTypeId, SeriesId = seriesId };
        // The page and the total come from two queries with the same search and filter; the count
        // covers all matches, and Page receives it alongside the page's items.
        var items = await _documentRepository.GetPaginatedAsync(pageNumber, pageSize, search, filter, includes);
        return Page(items, await _documentRepository.GetCountAsync(search, filter), pageNumber, pageSize);
    }

    public async Task<List<Document>> SyncManyAsync(List<Document> documents)
    {
        // Passed straight to the repository; unlike SaveDocumentAsync, this method raises no
        // entity event.
        return await _documentRepository.SyncManyAsync(documents);
    }

    private static DocumentFilter OfTypeAndSeries(Guid documentTypeId, Guid seriesId)
    {
        return new DocumentFilter { DocumentTypeId = documentTypeId, SeriesId = seriesId };
    }

    /// <summary>
    /// Adds or updates the document, then each line and each allocation; lines and allocations
    /// that the document no longer holds are left stored. Returns the document as stored, with its
    /// lines and their allocations.
    /// </summary>
    private async Task<Document> _saveDocumentAsync(Document document)
    {
        // A transaction that the caller has begun, as a production run's, is joined instead.
        using var transaction = _dbContext.Database.CurrentTransaction == null
            ? await _dbContext.Database.BeginTransactionAsync()
            : null;

        // Writes go in the order document, line, lots, allocation, because each child needs the Id
        // that its parent receives from its own write.
        try
        {
            // The children are detached so that each is written on its own, after its parent has
            // the Id that it must reference.
            var documentLines = document.DocumentLines ?? [];
            // This sets DocumentLines to null on the caller's object, and each line's
            // DocumentLineAllocations is set to null the same way below, so callers should read
            // the children from the returned document.
            document.DocumentLines = null;
            ReduceNavigations(document);

            // The stored document replaces the local one, so its Id, whether new or existing, is
            // the one written into every child below.
            document = document.Id == null
                ? await _documentRepository.AddAsync(document)
                : await _documentRepository.UpdateAsync(document);

            foreach (var documentLine in documentLines)
            {
                // A line with no allocation list is treated as empty, so only the line itself is
                // written.
                var allocations = documentLine.DocumentLineAllocations ?? [];
                documentLine.DocumentLineAllocations = null;
                documentLine.DocumentId = document.Id;
                ReduceNavigations(documentLine);

                // The line's Id is taken from savedLine, the repository's result, not from the
                // object that was passed in.
                var savedLine = documentLine.Id == null
                    ? await _documentLineRepository.AddAsync(documentLine)
                    : await _documentLineRepository.UpdateAsync(documentLine);

                foreach (var allocation in allocations)
                {
                    allocation.DocumentId = document.Id;
                    allocation.DocumentLineId = savedLine.Id;

                    // A new lot is stored first, so that reducing the navigation keeps its Id.
                    await AddLotIfNewAsync(allocation.Lot);
                    await AddLotIfNewAsync(allocation.OutputLot);
                    ReduceNavigations(allocation);

                    // A null Id marks a new allocation; the repository's result is discarded
                    // because nothing refers to the allocation afterwards.
                    if (allocation.Id == null)
                        await _documentLineAllocationRepository.AddAsync(allocation);
                    else
                        await _documentLineAllocationRepository.UpdateAsync(allocation);
                }
            }

            // Only a transaction begun here is committed; a joined one is left for its owner to
            // commit.
            if (transaction != null)
                await transaction.CommitAsync();
        }
        catch
        {
            // Only what this method began is rolled back, so a joined transaction's outcome stays
            // with its owner; throw; rethrows the original exception with its stack trace.
            if (transaction != null)
                await transaction.RollbackAsync();
            throw;
        }

        // A document saved as deleted is no longer found, and comes back as saved.
        return await FindByIdAsync(document.Id!.Value, LinesAndAllocations) ?? document;
    }

    private async Task AddLotIfNewAsync(Lot? lot)
    {
        // The pattern returns for a null lot and for a lot that already has an Id, so existing
        // lots are referenced as they are and are never updated here.
        if (lot is not { Id: null })
            return;

        ReduceNavigations(lot);
        // The result is discarded, and the allocation keeps referring to the instance that was
        // passed in.
        await _lotRepository.AddAsync(lot);
    }
}
