/*
 * Repository for DocumentLine rows that sets no search fields and adds one untracked read of all
 * lines for a document, with shared related entities resolved to single instances.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBDocumentLineRepository : DBBaseEntityRepository<DocumentLine>, IDocumentLineRepository
    {
        protected sealed override Expression<System.Func<DocumentLine, object>>[] SearchFields { get; init; }

        public DBDocumentLineRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }

        public async Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null)
        {
            // Identity resolution without tracking: related entities repeated across lines, such
            // as one product on several lines, become one object, while the change tracker stays
            // empty.
            IQueryable<DocumentLine> query = _dbSet.AsNoTrackingWithIdentityResolution()
                .Where(dl => dl.DocumentId == documentId);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.ToListAsync();
        }
    }
}
