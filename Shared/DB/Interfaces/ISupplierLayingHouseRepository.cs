using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for the laying houses of a supplier; the list is untracked, so changes to it are not
/// saved.
/// </summary>
public interface ISupplierLayingHouseRepository : IBaseEntityRepository<SupplierLayingHouse>
{
    /// <summary>
    /// Returns all elements for the given <paramref name="supplierId"/> as a materialized list.
    /// Does not track.
    /// </summary>
    Task<List<SupplierLayingHouse>> GetBySupplierIdAsync(Guid supplierId, string[]? includes = null);
}
