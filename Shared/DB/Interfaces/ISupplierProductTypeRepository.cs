using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for the supplier and product type junction rows; the list is untracked, so changes to
/// it are not saved.
/// </summary>
public interface ISupplierProductTypeRepository : IBaseEntityRepository<SupplierProductType>
{
    /// <summary>
    /// Returns all junction rows for the given <paramref name="supplierId"/> as a materialized list.
    /// Does not track.
    /// </summary>
    Task<List<SupplierProductType>> GetBySupplierIdAsync(Guid supplierId, string[]? includes = null);
}
