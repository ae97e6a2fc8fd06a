/*
 * Reads the batches of one production run supply, oldest CreatedAt first. The untracked query is
 * filtered and ordered before the includes go on, and they are added only when the array is not
 * null.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunSupplyBatchRepository : DBBaseEntityRepository<ProductionRunSupplyBatch>, IProductionRunSupplyBatchRepository
{
    public DBProductionRunSupplyBatchRepository(AppDbContext dbContext) : base(dbContext) { }

    /// <summary>
    /// Untracked; an unknown id gives an empty list.
    /// </summary>
    public async Task<List<ProductionRunSupplyBatch>> GetByProductionRunSupplyIdAsync(Guid productionRunSupplyId, string[]? includes = null)
    {
        IQueryable<ProductionRunSupplyBatch> query = _dbSet.AsNoTracking().Where(e => e.ProductionRunSupplyId == productionRunSupplyId).OrderBy(e => e.CreatedAt);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.ToListAsync();
    }
}
