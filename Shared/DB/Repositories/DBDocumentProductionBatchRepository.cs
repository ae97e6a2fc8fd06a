/*
 * Repository for DocumentProductionBatch rows that adds an untracked read of all batches for one
 * document, with related data loaded optionally and repeated entities resolved to one instance.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBDocumentProductionBatchRepository : DBBaseEntityRepository<DocumentProductionBatch>, IDocumentProductionBatchRepository
    {
        /// <summary>
        /// Sets no search fields or default order of its own, so the base repository's values
        /// stand.
        /// </summary>
        public DBDocumentProductionBatchRepository(AppDbContext dbContext) : base(dbContext)
        {

        }

        public async Task<List<DocumentProductionBatch>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null)
        {
            // The document filter is applied before the includes; the resulting SQL is the same
            // either way.
            IQueryable<DocumentProductionBatch> query = _dbSet.AsNoTrackingWithIdentityResolution()
                .Where(dl => dl.DocumentId == documentId);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.ToListAsync();
        }
    }
}
