/*
 * Reads PackSpecMaterial entities and declares no search fields. It adds a lookup that returns
 * every material belonging to one pack spec level.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBPackSpecMaterialRepository : DBBaseEntityRepository<PackSpecMaterial>, IPackSpecMaterialRepository
    {
        public DBPackSpecMaterialRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }

        public async Task<List<PackSpecMaterial>> GetByPackSpecLevelIdAsync(Guid packSpecLevelId, string[]? includes = null)
        {
            // The materials are read without change tracking. A null includes skips ApplyIncludes,
            // and the level filter applies either way.
            var query = _dbSet.AsNoTracking();

            if (includes != null)
                query = ApplyIncludes(query, includes);

            // Returns an empty list, not null, when the level has no materials.
            return await query.Where(d => d.PackSpecLevelId == packSpecLevelId).ToListAsync();
        }

    }
}
