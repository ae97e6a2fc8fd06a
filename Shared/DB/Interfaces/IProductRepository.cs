using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

/// <summary>
/// Product repository with filtered listing via ProductFilter.
/// </summary>
public interface IProductRepository : IBaseEntityRepository<Product, ProductFilter>
{
    /// <summary>
    /// The raw-egg product of the given production system with the given defect, or null.
    /// </summary>
    Task<Product?> FindRawEggProductWithDefectAsync(Guid eggProductionSystemId, Guid eggDefectId, string[]? includes = null);
}
