/*
 * Reads the supplies of one production run in ascending Position order. The untracked query is
 * filtered and ordered first, and includes are added only when the array is not null.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBProductionRunSupplyRepository : DBBaseEntityRepository<ProductionRunSupply>, IProductionRunSupplyRepository
{
    public DBProductionRunSupplyRepository(AppDbContext dbContext) : base(dbContext) { }

    /// <summary>
    /// Untracked; an unknown id gives an empty list.
    /// </summary>
    public async Task<List<ProductionRunSupply>> GetByProductionRunIdAsync(Guid productionRunId, string[]? includes = null)
    {
        IQueryable<ProductionRunSupply> query = _dbSet.AsNoTracking().Where(e => e.ProductionRunId == productionRunId).OrderBy(e => e.Position);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.ToListAsync();
    }
}
