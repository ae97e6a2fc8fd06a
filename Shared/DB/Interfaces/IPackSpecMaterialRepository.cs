/*
 * Declares PackSpecMaterial storage, adding a read of the materials of one PackSpecLevel.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackSpecMaterialRepository : IBaseEntityRepository<PackSpecMaterial>
{
    Task<List<PackSpecMaterial>> GetByPackSpecLevelIdAsync(Guid packSpecLevelId, string[]? includes = null);
}
