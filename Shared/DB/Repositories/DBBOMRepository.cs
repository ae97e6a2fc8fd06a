/*
 * Repository for BOM rows that lets text search match on Id or Name and adds a read returning
 * every BOM linked to one product, optionally with related data loaded.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBBOMRepository : DBBaseEntityRepository<BOM>, IBOMRepository
    {
        protected sealed override System.Linq.Expressions.Expression<System.Func<BOM, object>>[] SearchFields { get; init; }

        public DBBOMRepository(AppDbContext dbContext) : base(dbContext)
        {
            // Search candidates for the base search: a term can match either the Id or the Name
            // column.
            SearchFields =
            [
                c => c.Id,
                c => c.Name,
            ];
        }

        /// <summary>
        /// Returns an empty list, not null, when the product has no BOMs; the rows are untracked
        /// snapshots.
        /// </summary>
        public async Task<List<BOM>> GetByProductIdAsync(Guid productId, string[]? includes = null)
        {
            IQueryable<BOM> query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query
                .Where(d => d.ProductId == productId)
                .ToListAsync();
        }
    }
}
