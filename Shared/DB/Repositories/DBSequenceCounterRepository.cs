/*
 * Looks up a single sequence counter by the hash of its scope key, read without change tracking.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Shared.DB.Repositories;

public class DBSequenceCounterRepository : DBBaseEntityRepository<SequenceCounter>, ISequenceCounterRepository
{
    public DBSequenceCounterRepository(AppDbContext dbContext) : base(dbContext) { }

    public async Task<SequenceCounter?> FindByScopeKeyHashAsync(byte[] keyHash, string[]? includes = null)
    {
        IQueryable<SequenceCounter> query = _dbSet.AsNoTracking();

        // EF Core compares the byte array column by content in the query. FirstOrDefaultAsync
        // gives null when no counter has this hash, and an unspecified one if several do, since no
        // order is set.
        query = query.Where(s => s.ScopeKeyHash == keyHash);

        if (includes != null)
        {
            query = ApplyIncludes(query, includes);
        }

        return await query.FirstOrDefaultAsync();
    }
}
