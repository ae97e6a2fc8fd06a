using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for series, adding a lookup of one series by its code.
/// </summary>
public interface ISeriesRepository : IBaseEntityRepository<Series>
{
    /// <summary>
    /// Looks up a single Series by its code.
    /// </summary>
    Task<Series?> FindByCodeAsync(string code, string[]? includes = null);
}
