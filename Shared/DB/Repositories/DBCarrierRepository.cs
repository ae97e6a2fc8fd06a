/*
 * Repository for Carrier rows that builds each read as an untracked query in a fixed sequence:
 * related data, then text search or the Active filter, then name ordering, then paging or a
 * single-row lookup. The search fields and default order set in the constructor are what the base
 * helpers ApplySearch and ApplyOrderCriteria use. Code and VAT number lookups each return the
 * first match or null.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBCarrierRepository : DBBaseEntityRepository<Carrier>, ICarrierRepository
    {
        public DBCarrierRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields =
            [
                c => c.Code,
                c => c.VatNumber,
                c => c.Name,
            ];

            // Name ascending is the only sort used by both list methods, so callers cannot change
            // the order through these methods.
            DefaultOrder =
            [
                new OrderCriterion<Carrier>(c => c.Name, SortDirection.Asc),
            ];
        }

        /// <summary>
        /// Only Active narrows the query; a null filter or a null Active leaves the query as it
        /// was, so every carrier passes.
        /// </summary>
        private IQueryable<Carrier> ApplyFilters(IQueryable<Carrier> query, CarrierFilter? filter)
        {
            if (filter != null)
            {
                if (filter.Active.HasValue)
                    query = query.Where(p => p.Active == filter.Active);
            }

            return query;
        }

        public async Task<List<Carrier>> GetAllAsync(CarrierFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
        {
            IQueryable<Carrier> query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);

            if (filter != null)
                query = ApplyFilters(query, filter);

            // IgnoreQueryFilters switches off the model's global query filters, which lets deleted
            // rows back in; the Where added by ApplyFilters still applies because it is not a
            // global filter.
            if (includeDeleted)
                query = query.IgnoreQueryFilters();

            query = ApplyOrderCriteria(query, DefaultOrder);

            return await query.ToListAsync();
        }

        /// <summary>
        /// Page numbers start at 1: page 3 with a page size of 20 skips (3 - 1) * 20 = 40 rows and
        /// takes the next 20.
        /// </summary>
        public async Task<List<Carrier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CarrierFilter? filter = null, string[]? includes = null)
        {
            IQueryable<Carrier> query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);

            if (!string.IsNullOrWhiteSpace(search))
                query = ApplySearch(query, search);

            if (filter != null)
                query = ApplyFilters(query, filter);

            // Ordering comes before Skip and Take so that each page is a slice of the name order
            // rather than of whatever order the database returns.
            query = ApplyOrderCriteria(query, DefaultOrder);

            return await query
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();
        }

        /// <summary>
        /// With no ordering, if several carriers share a code, the database decides which one comes
        /// back; null means no match.
        /// </summary>
        public async Task<Carrier?> FindByCodeAsync(string code, string[]? includes = null)
        {
            IQueryable<Carrier> query = _dbSet.AsNoTracking();

            query = query.Where(entity => entity.Code == code);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Exact equality on VatNumber; whether case or spacing matters depends on how the database
        /// compares the column.
        /// </summary>
        public async Task<Carrier?> FindByVatNumberAsync(string vatNumber, string[]? includes = null)
        {
            IQueryable<Carrier> query = _dbSet.AsNoTracking();

            query = query.Where(entity => entity.VatNumber == vatNumber);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.FirstOrDefaultAsync();
        }
    }
}
