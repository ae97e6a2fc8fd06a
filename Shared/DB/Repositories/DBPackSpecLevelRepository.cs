/*
 * Reads PackSpecLevel entities and declares no search fields. It adds a lookup that returns every
 * level belonging to one pack spec.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBPackSpecLevelRepository : DBBaseEntityRepository<PackSpecLevel>, IPackSpecLevelRepository
    {
        public DBPackSpecLevelRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }

        public async Task<List<PackSpecLevel>> GetByPackSpecIdAsync(Guid packSpecId, string[]? includes = null)
        {
            // The levels are read without change tracking. A null includes skips ApplyIncludes,
            // and the PackSpecId filter applies either way.
            var query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);
                      
            // Returns an empty list, not null, when the pack spec has no levels.
            return await query.Where(d => d.PackSpecId == packSpecId).ToListAsync();
        }
    }
}
