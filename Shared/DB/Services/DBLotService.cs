/*
 * Lot service built on the shared base service, adding a list read that takes a lot filter.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLotService(AppDbContext dbContext, ILotRepository repository, IEntityEventStore entityEventStore)
    : DBBaseEntityService<Lot>(dbContext, repository, entityEventStore), ILotService
{
    /// <summary>
    /// Uses the captured ILotRepository parameter, whose GetAllAsync takes a LotFilter; a null
    /// filter is passed through unchanged.
    /// </summary>
    public async Task<List<Lot>> GetAllAsync(LotFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await repository.GetAllAsync(filter, includes, includeDeleted);
    }
}
