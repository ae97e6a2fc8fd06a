using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for the supply entries of a production run; listing returns untracked rows sorted by
/// Position, so edits need a separate tracked load.
/// </summary>
public interface IProductionRunSupplyRepository : IBaseEntityRepository<ProductionRunSupply>
{
    /// <summary>
    /// Returns all supply entries attached to the given <see cref="ProductionRun"/>,
    /// in UI display order (<see cref="ProductionRunSupply.Position"/> ascending).
    /// Does not track — intended for read paths that immediately project to DTOs.
    /// </summary>
    Task<List<ProductionRunSupply>> GetByProductionRunIdAsync(
        Guid productionRunId,
        string[]? includes = null);
}
