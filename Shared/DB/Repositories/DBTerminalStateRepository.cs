/*
 * TerminalState repository that uses the base repository as is, setting neither search fields nor
 * an order.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBTerminalStateRepository : DBBaseEntityRepository<TerminalState>, ITerminalStateRepository
{
    public DBTerminalStateRepository(AppDbContext dbContext) : base(dbContext)
    {
    }
}
