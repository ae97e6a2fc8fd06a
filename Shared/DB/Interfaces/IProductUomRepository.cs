/*
 * Declares ProductUom storage, adding a read of one product's ProductUom rows.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IProductUomRepository : IBaseEntityRepository<ProductUom>
{
    Task<List<ProductUom>> GetByProductIdAsync(Guid productId, string[]? includes = null);
}
