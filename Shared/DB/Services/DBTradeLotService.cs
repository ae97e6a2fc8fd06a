/*
 * Trade-lot service built on the shared base service, adding a lookup by code that is passed
 * straight to the trade-lot repository.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBTradeLotService(AppDbContext dbContext, ITradeLotRepository repository, IEntityEventStore entityEventStore)
    : DBBaseEntityService<TradeLot>(dbContext, repository, entityEventStore), ITradeLotService
{
    public async Task<TradeLot?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await repository.FindByCodeAsync(code, includes);
    }
}
