using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for production runs; adds lookups of unfinished runs, meaning runs whose FinishedAt
/// is null, on top of the base entity operations.
/// </summary>
public interface IProductionRunRepository : IBaseEntityRepository<ProductionRun>
{
    /// <summary>
    /// Returns the unfinished run for the given EggGrader, or <c>null</c> if none
    /// exists. Used by the terminal UI to resume mid-session after navigating away
    /// or restarting the PWA.
    /// </summary>
    Task<ProductionRun?> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);

    /// <summary>
    /// Returns all unfinished production runs (<c>FinishedAt == null</c>), newest
    /// first. Used by the server cleanup job to auto-close runs whose supplies are
    /// all zero.
    /// </summary>
    Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null);
}
