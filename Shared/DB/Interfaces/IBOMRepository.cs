/*
 * Declares BOM storage, adding a read of the BOMs of one product.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IBOMRepository : IBaseEntityRepository<BOM>
{
    Task<List<BOM>> GetByProductIdAsync(Guid productId, string[]? includes = null);
}
