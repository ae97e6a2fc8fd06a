/*
 * Reads documents through Query, which starts untracked, turns each set DocumentFilter field into
 * an equality condition and, when includeDeleted is true, drops the context's query filters.
 * GetAllAsync then adds the text search, the includes and the default ascending date order before
 * loading, while GetCountAsync counts the bare filtered query.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for documents; text search matches the number and the barcode, and lists are in date
/// order.
/// </summary>
public class DBDocumentRepository : DBBaseEntityRepository<Document, DocumentFilter>, IDocumentRepository
{
    public DBDocumentRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = [d => d.Number!, d => d.Barcode!];
        DefaultOrder = [new OrderCriterion<Document>(d => d.Date, SortDirection.Asc)];
    }

    public async Task<List<Document>> GetAllAsync(string? search, DocumentFilter? filter, string[]? includes = null, bool includeDeleted = false)
    {
        var query = Query(filter, includeDeleted);

        if (!string.IsNullOrWhiteSpace(search))
            query = ApplySearch(query, search);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        // Ordering comes last, after search and includes, and always uses DefaultOrder; callers
        // cannot pass their own order here.
        return await ApplyOrderCriteria(query, DefaultOrder).ToListAsync();
    }

    public async Task<int> GetCountAsync(DocumentFilter? filter, bool includeDeleted)
    {
        // Neither search nor includes apply here, so this count matches GetAllAsync only for calls
        // made without a search.
        return await Query(filter, includeDeleted).CountAsync();
    }

    protected override IQueryable<Document> ApplyFilters(IQueryable<Document> query, DocumentFilter filter)
    {
        // Each set field adds one equality Where and unset fields leave the query alone, so a
        // filter with nothing set matches every document.
        if (filter.DocumentTypeId != null)
            query = query.Where(d => d.DocumentTypeId == filter.DocumentTypeId);

        if (filter.SeriesId != null)
            query = query.Where(d => d.SeriesId == filter.SeriesId);

        if (filter.DestinationLocationId != null)
            query = query.Where(d => d.DestinationLocationId == filter.DestinationLocationId);

        if (filter.RelatedDocumentId != null)
            query = query.Where(d => d.RelatedDocumentId == filter.RelatedDocumentId);

        if (filter.Barcode != null)
            query = query.Where(d => d.Barcode == filter.Barcode);

        return query;
    }

    private IQueryable<Document> Query(DocumentFilter? filter, bool includeDeleted)
    {
        IQueryable<Document> query = _dbSet.AsNoTracking();

        if (filter != null)
            query = ApplyFilters(query, filter);

        // IgnoreQueryFilters drops every global query filter on the context for this query,
        // wherever in the chain it is called.
        if (includeDeleted)
            query = query.IgnoreQueryFilters();

        return query;
    }
}
