/*
 * TerminalPrinter repository that searches by Name and lists the printers attached to one terminal
 * without change tracking.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBTerminalPrinterRepository : DBBaseEntityRepository<TerminalPrinter>, ITerminalPrinterRepository
{
    protected sealed override Expression<Func<TerminalPrinter, object>>[] SearchFields { get; init; }
    
    public DBTerminalPrinterRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = new Expression<Func<TerminalPrinter, object>>[]
        {
            c => c.Name
        };
    }

    /// <summary>
    /// Returns an empty list when the terminal has no printers; includes are applied only when the
    /// array is non-null.
    /// </summary>
    public async Task<List<TerminalPrinter>> GetByTerminalIdAsync(Guid terminalId, string[]? includes = null)
    {
        IQueryable<TerminalPrinter> query = _dbSet.AsNoTracking();

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.Where(d => d.TerminalId == terminalId).ToListAsync();
    }
}
