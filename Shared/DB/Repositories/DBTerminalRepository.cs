/*
 * Terminal repository that searches Code and Name and sorts by Name by default. It finds one
 * terminal by exact code or lists the terminals whose type has a given code. Both queries run
 * without change tracking and add the optional includes.
 */
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBTerminalRepository : DBBaseEntityRepository<Terminal>, ITerminalRepository
{
    protected sealed override Expression<Func<Terminal, object>>[] SearchFields { get; init; }

    public DBTerminalRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = new Expression<Func<Terminal, object>>[]
        {
            c => c.Code,
            c => c.Name
        };

        DefaultOrder = new List<OrderCriterion<Terminal>>
        {
            new OrderCriterion<Terminal>(c => c.Name, SortDirection.Asc)
        };
    }

    /// <summary>
    /// Returns null when no terminal has the code, and the first row in unspecified order if more
    /// than one does.
    /// </summary>
    public async Task<Terminal?> FindByCodeAsync(string code, string[]? includes = null)
    {
        IQueryable<Terminal> query = _dbSet.AsNoTracking();

        query = query.Where(entity => entity.Code == code);

        if (includes != null)
        {
            query = ApplyIncludes(query, includes);
        }

        return await query.FirstOrDefaultAsync();
    }

    public async Task<List<Terminal>> GetByTerminalTypeCodeAsync(string terminalTypeCode, string[]? includes = null)
    {
        IQueryable<Terminal> query = _dbSet.AsNoTracking();

        // The filter goes through the TerminalType navigation, so terminals with no type are never
        // returned, and the type need not be in includes for the filter to apply.
        query = query.Where(entity => entity.TerminalType != null && entity.TerminalType.Code == terminalTypeCode);

        if (includes != null)
        {
            query = ApplyIncludes(query, includes);
        }

        return await query.ToListAsync();
    }
}
