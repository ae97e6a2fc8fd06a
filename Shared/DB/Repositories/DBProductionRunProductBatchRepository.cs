/*
 * Reads the ProductionRunProductBatch rows of one production run product: an untracked query
 * filtered by that id, with includes added only when the array is not null, loaded without any
 * ordering.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunProductBatchRepository : DBBaseEntityRepository<ProductionRunProductBatch>, IProductionRunProductBatchRepository
{
    public DBProductionRunProductBatchRepository(AppDbContext dbContext) : base(dbContext) { }

    /// <summary>
    /// Untracked; an unknown id gives an empty list.
    /// </summary>
    public async Task<List<ProductionRunProductBatch>> GetByProductionRunProductIdAsync(Guid productionRunProductId, string[]? includes = null)
    {
        IQueryable<ProductionRunProductBatch> query = _dbSet.AsNoTracking().Where(e => e.ProductionRunProductId == productionRunProductId);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.ToListAsync();
    }
}
