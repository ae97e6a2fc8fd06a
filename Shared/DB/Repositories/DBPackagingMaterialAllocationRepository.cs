/*
 * Reads PackagingMaterialAllocation entities. It seals the SearchFields override with an empty
 * array and adds a lookup of every allocation that belongs to one document.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBPackagingMaterialAllocationRepository : DBBaseEntityRepository<PackagingMaterialAllocation>, IPackagingMaterialAllocationRepository
    {
        protected sealed override Expression<Func<PackagingMaterialAllocation, object>>[] SearchFields { get; init; }

        public DBPackagingMaterialAllocationRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }

        public async Task<List<PackagingMaterialAllocation>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null)
        {
            // Identity resolution keeps results untracked, but a related entity reached by several
            // rows through includes becomes one shared instance instead of a separate copy per
            // row.
            var query = _dbSet.AsNoTrackingWithIdentityResolution().Where(dl => dl.DocumentId == documentId);
            if (includes != null)
                query = ApplyIncludes(query, includes);
            // Returns an empty list when the document has no allocations.
            return await query.ToListAsync();
        }
    }
}
