using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for the batches under a production run supply; listing them returns oldest first so
/// callers can drain in FIFO order.
/// </summary>
public interface IProductionRunSupplyBatchRepository : IBaseEntityRepository<ProductionRunSupplyBatch>
{
    /// <summary>
    /// Returns all batches attached to the given <see cref="ProductionRunSupply"/>,
    /// ordered chronologically (FIFO drain order). Does not track.
    /// </summary>
    Task<List<ProductionRunSupplyBatch>> GetByProductionRunSupplyIdAsync(
        Guid productionRunSupplyId,
        string[]? includes = null);
}
