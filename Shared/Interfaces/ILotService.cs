/*
 * Contract for finding a lot by id, listing lots through a filter, and saving one.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ILotService
{
    Task<Lot?> FindByIdAsync(Guid id, string[]? includes = null);
    Task<List<Lot>> GetAllAsync(LotFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<Lot> SaveAsync(Lot lot);
}
