using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for the production batches of a production run.
/// </summary>
public interface IProductionBatchRepository : IBaseEntityRepository<ProductionBatch>
{
    Task<List<ProductionBatch>> GetByProductionRunIdAsync(Guid productionRunId, string[]? includes = null);
}
