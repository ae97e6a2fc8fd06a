using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for the batches that a production run product is packed in.
/// </summary>
public interface IProductionRunProductBatchRepository : IBaseEntityRepository<ProductionRunProductBatch>
{
    Task<List<ProductionRunProductBatch>> GetByProductionRunProductIdAsync(Guid productionRunProductId, string[]? includes = null);
}
