/*
 * Repository for Customer rows that builds untracked queries in a fixed sequence: related data,
 * then text search and filters, then name ordering, then paging or a single-row lookup. The search
 * fields and default order set in the constructor are what the base helpers ApplySearch and
 * ApplyOrderCriteria use. Code and VAT number lookups return the first match or null.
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
    public partial class DBCustomerRepository : DBBaseEntityRepository<Customer>, ICustomerRepository
    {
        /// <summary>
        /// Sealed, init-only override: the search fields are fixed once the constructor has run.
        /// </summary>
        protected sealed override System.Linq.Expressions.Expression<System.Func<Customer, object>>[] SearchFields { get; init; }

        public DBCustomerRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields =
            [
                c => c.Code,
                c => c.VatNumber,
                c => c.Name,
            ];

            // Name ascending is used by both list methods, so results come out in the same order.
            DefaultOrder =
            [
                new OrderCriterion<Customer>(c => c.Name, SortDirection.Asc),
            ];
        }

        /// <summary>
        /// Returns every matching customer with no paging; includeDeleted switches off the model's
        /// global query filters but keeps the CustomerFilter conditions.
        /// </summary>
        public async Task<List<Customer>> GetAllAsync(CustomerFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
        {
            IQueryable<Customer> query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);

            if (filter != null)
                query = ApplyFilters(query, filter);

            if (includeDeleted)
                query = query.IgnoreQueryFilters();

            query = ApplyOrderCriteria(query, DefaultOrder);

            return await query.ToListAsync();
        }

        /// <summary>
        /// Paging is 1-based: pageNumber 2 with pageSize 25 skips 25 rows and returns rows 26 to 50
        /// in name order.
        /// </summary>
        public async Task<List<Customer>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CustomerFilter? filter = null, string[]? includes = null)
        {
            IQueryable<Customer> query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);

            // Blank or whitespace-only search text is ignored, so an empty search returns the
            // unfiltered page.
            if (!string.IsNullOrWhiteSpace(search))
                query = ApplySearch(query, search);

            if (filter != null)
                query = ApplyFilters(query, filter);

            query = ApplyOrderCriteria(query, DefaultOrder);

            return await query
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();
        }

        /// <summary>
        /// With no ordering, which row wins among duplicate codes is left to the database; null
        /// means no customer has that code.
        /// </summary>
        public async Task<Customer?> FindByCodeAsync(string code, string[]? includes = null)
        {
            IQueryable<Customer> query = _dbSet.AsNoTracking();

            query = query.Where(entity => entity.Code == code);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Same lookup pattern as the code search, matching VatNumber by plain equality.
        /// </summary>
        public async Task<Customer?> FindByVatNumberAsync(string vatNumber, string[]? includes = null)
        {
            IQueryable<Customer> query = _dbSet.AsNoTracking();

            query = query.Where(entity => entity.VatNumber == vatNumber);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.FirstOrDefaultAsync();
        }
    }
}
