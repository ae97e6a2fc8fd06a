using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for production runs; a run is unfinished while its FinishedAt is null.
/// </summary>
public class DBProductionRunRepository : DBBaseEntityRepository<ProductionRun>, IProductionRunRepository
{
    public DBProductionRunRepository(AppDbContext dbContext) : base(dbContext) { }

    public async Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null)
    {
        var run = await _dbSet.AsNoTracking()
            .Where(r => r.EggGraderId == eggGraderId && r.FinishedAt == null)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync();

        // Loaded through FindByIdAsync so that the includes go through the graph loader.
        return run == null ? null : await FindByIdAsync(run.Id!.Value, includes);
    }

    public async Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null)
    {
        IQueryable<ProductionRun> query = _dbSet.AsNoTracking()
            .Where(r => r.FinishedAt == null)
            .OrderByDescending(r => r.StartedAt);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.ToListAsync();
    }
}
