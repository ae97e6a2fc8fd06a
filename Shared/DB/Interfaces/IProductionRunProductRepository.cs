using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for the products of a production run.
/// </summary>
public interface IProductionRunProductRepository : IBaseEntityRepository<ProductionRunProduct>
{
    Task<List<ProductionRunProduct>> GetByProductionRunIdAsync(Guid productionRunId, string[]? includes = null);
}
