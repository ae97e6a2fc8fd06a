/*
 * Repository for trade lots built on the shared entity repository. The constructor sets the code
 * and production date as free-text search fields and sorts by production date, newest first. A
 * lookup returns one lot by exact code, or null.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System;

namespace Shared.DB.Repositories
{
    public class DBTradeLotRepository : DBBaseEntityRepository<TradeLot>, ITradeLotRepository
    {
        public DBTradeLotRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields =
            [
                l => l.Code,
                l => l.ProductionDate
            ];

            DefaultOrder =
            [
                new(c => c.ProductionDate, Data.Common.SortDirection.Desc)
            ];
        }

        public async Task<TradeLot?> FindByCodeAsync(string code, string[]? includes = null)
        {
            // Without tracking, edits to the returned lot are not saved by the context unless it
            // is attached again.
            var query = _dbSet.AsNoTracking();
            query = query.Where(lot => lot.Code == code);
            if (includes is not null)
            {
                query = ApplyIncludes(query, includes);
            }
            return await query.FirstOrDefaultAsync();
        }
    }
}
