/*
 * Repository for BOMLine rows, built on the shared base repository, that adds one read: every line
 * belonging to a given BOM, with optional related data loaded.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBBOMLineRepository : DBBaseEntityRepository<BOMLine>, IBOMLineRepository
    {
        /// <summary>
        /// Sealed, init-only override, so the search expressions can be set only during
        /// construction and no subclass can replace them.
        /// </summary>
        protected sealed override System.Linq.Expressions.Expression<System.Func<BOMLine, object>>[] SearchFields { get; init; }

        public DBBOMLineRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields =
            [
                c => c.Id,
            ];
        }

        public async Task<List<BOMLine>> GetByBOMIdAsync(Guid bomId, string[]? includes = null)
        {
            // Reads without change tracking, so the returned lines are detached and edits to them
            // are not saved unless they are attached again.
            IQueryable<BOMLine> query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query
                .Where(d => d.BOMId == bomId)
                .ToListAsync();
        }
    }
}
