/*
 * Repository for DocumentLineAllocation rows that sets no search fields and adds a read of all
 * allocations for one document line, with related data resolved so that repeated entities share
 * one instance.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBDocumentLineAllocationRepository : DBBaseEntityRepository<DocumentLineAllocation>, IDocumentLineAllocationRepository
    {
        protected sealed override Expression<System.Func<DocumentLineAllocation, object>>[] SearchFields { get; init; }

        public DBDocumentLineAllocationRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }

        /// <summary>
        /// Returns an empty list when the line has no allocations; the results are not tracked, so
        /// changes to them are not saved unless they are attached.
        /// </summary>
        public async Task<List<DocumentLineAllocation>> GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes = null)
        {
            // Identity resolution makes an entity reached through several includes appear as a
            // single object per key, unlike plain AsNoTracking, which would create duplicate
            // instances.
            IQueryable<DocumentLineAllocation> query = _dbSet.AsNoTrackingWithIdentityResolution()
                .Where(dl => dl.DocumentLineId == documentLineId);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.ToListAsync();
        }
    }
}
