/*
 * TerminalTemplate repository with Name as its only search field and Name ascending as its default
 * order, and no queries of its own.
 */
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBTerminalTemplateRepository : DBBaseEntityRepository<TerminalTemplate>, ITerminalTemplateRepository
{
    protected sealed override Expression<Func<TerminalTemplate, object>>[] SearchFields { get; init; }

    public DBTerminalTemplateRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = new Expression<Func<TerminalTemplate, object>>[]
        {
            c => c.Name
        };

        // Ordering has a single key, so templates that share a name come back in no defined order.
        DefaultOrder = new List<OrderCriterion<TerminalTemplate>>
        {
            new OrderCriterion<TerminalTemplate>(c => c.Name, SortDirection.Asc)
        };
    }
}
