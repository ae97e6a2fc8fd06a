using Shared.Common.UnitOfWork;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

/// <summary>
/// Supplier repository with filtered listing via SupplierFilter and an untracked lookup by
/// business-assigned code.
/// </summary>
public interface ISupplierRepository : IBaseEntityRepository<Supplier, SupplierFilter>
{
    /// <summary>
    /// Looks up a single Supplier by its business-assigned code (e.g. "SUP0001").
    /// Does not track.
    /// </summary>
    Task<Supplier?> FindByCodeAsync(string code, string[]? includes = null);
}
