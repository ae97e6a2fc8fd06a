/*
 * TerminalScreen repository that adds nothing to the base class but its search fields.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBTerminalScreenRepository : DBBaseEntityRepository<TerminalScreen>, ITerminalScreenRepository
{
    protected sealed override Expression<Func<TerminalScreen, object>>[] SearchFields { get; init; }

    public DBTerminalScreenRepository(AppDbContext dbContext) : base(dbContext)
    {
        // Id is listed alongside Name, so both the key and the name are offered as search fields.
        SearchFields = new Expression<Func<TerminalScreen, object>>[]
        {
            c => c.Id,
            c => c.Name
        };
    }
}
