/*
 * Declares BOMLine storage, adding a read of the lines of one BOM.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IBOMLineRepository : IBaseEntityRepository<BOMLine>
{
    Task<List<BOMLine>> GetByBOMIdAsync(Guid bomId, string[]? includes = null);
}
