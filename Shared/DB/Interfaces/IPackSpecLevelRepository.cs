/*
 * Declares PackSpecLevel storage, adding a read of one pack spec's levels.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackSpecLevelRepository : IBaseEntityRepository<PackSpecLevel>
{
    Task<List<PackSpecLevel>> GetByPackSpecIdAsync(Guid packSpecId, string[]? includes = null);
}
