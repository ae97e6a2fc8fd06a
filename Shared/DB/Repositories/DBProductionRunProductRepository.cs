/*
 * Reads the products of one production run: an untracked query filtered by the run's id, with
 * includes added only when the array is not null, loaded without any ordering.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunProductRepository : DBBaseEntityRepository<ProductionRunProduct>, IProductionRunProductRepository
{
    public DBProductionRunProductRepository(AppDbContext dbContext) : base(dbContext) { }

    /// <summary>
    /// Untracked; an unknown id gives an empty list.
    /// </summary>
    public async Task<List<ProductionRunProduct>> GetByProductionRunIdAsync(Guid productionRunId, string[]? includes = null)
    {
        IQueryable<ProductionRunProduct> query = _dbSet.AsNoTracking().Where(e => e.ProductionRunId == productionRunId);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.ToListAsync();
    }
}
