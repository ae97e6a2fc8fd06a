/*
 * TerminalTemplateScreen repository with no queries of its own; it seals the search-field property
 * and sets it to an empty array in the constructor.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBTerminalTemplateScreenRepository : DBBaseEntityRepository<TerminalTemplateScreen>, ITerminalTemplateScreenRepository
{
    protected sealed override Expression<Func<TerminalTemplateScreen, object>>[] SearchFields { get; init; }

    public DBTerminalTemplateScreenRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = Array.Empty<Expression<Func<TerminalTemplateScreen, object>>>();
    }
}
