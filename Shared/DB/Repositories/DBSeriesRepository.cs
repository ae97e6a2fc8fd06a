/*
 * Series repository that searches on Code and Name, sorts by Code ascending by default, and finds
 * one series by exact code without change tracking.
 */
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBSeriesRepository : DBBaseEntityRepository<Series>, ISeriesRepository
{
    protected sealed override Expression<Func<Series, object>>[] SearchFields { get; init; }

    public DBSeriesRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = new Expression<Func<Series, object>>[]
        {
            c => c.Code,
            c => c.Name
        };

        // Sorting uses Code as its only key, so series that share a code come back in no defined
        // order.
        DefaultOrder = new List<OrderCriterion<Series>>
        {
            new OrderCriterion<Series>(c => c.Code, SortDirection.Asc)
        };
    }

    public async Task<Series?> FindByCodeAsync(string code, string[]? includes = null)
    {
        IQueryable<Series> query = _dbSet.AsNoTracking();

        // Exact equality on Code; case sensitivity follows the database collation, and a code that
        // matches nothing returns null.
        query = query.Where(entity => entity.Code == code);

        if (includes != null)
        {
            query = ApplyIncludes(query, includes);
        }

        return await query.FirstOrDefaultAsync();
    }
}
