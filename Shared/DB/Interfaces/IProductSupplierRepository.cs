/*
 * Declares storage for ProductSupplier links, with reads of all links of one supplier or of one
 * product.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductSupplierRepository : IBaseEntityRepository<ProductSupplier>
{
    Task<List<ProductSupplier>> GetAllOfSupplierAsync(Guid supplierId, string[]? includes = null);
    Task<List<ProductSupplier>> GetAllOfProductAsync(Guid productId, string[]? includes = null);
}
