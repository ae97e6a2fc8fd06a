/*
 * Contract for production runs on an egg grader. It finds the unfinished runs, saves a run or any
 * single part of it, moves a batch through its confirmation steps, and counts packs against a
 * product by GTIN.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IProductionRunService
{
    Task<ProductionRun> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null);
    Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null);
    Task<ProductionRun> SaveAsync(ProductionRun productionRun);
    Task SaveProductionBatchAsync(ProductionBatch productionBatch);
    Task SaveProductionRunProductAsync(ProductionRunProduct productionRunProduct);
    Task SaveProductionRunProductBatchAsync(ProductionRunProductBatch productionRunProductBatch);
    Task SaveProductionRunSupplyAsync(ProductionRunSupply productionRunSupply);
    Task SaveProductionRunSupplyBatchAsync(ProductionRunSupplyBatch productionRunSupplyBatch);
    /// <summary>
    /// Each call below that returns a ProductionRun gives the run after its change. The batch calls
    /// identify it by both run id and batch id.
    /// </summary>
    Task<ProductionRun> SetBatchAwaitingConfirmationAsync(Guid productionRunId, Guid productionBatchId, bool value);
    Task<ProductionRun> ConfirmBatchFinishedProductsAsync(Guid productionRunId, Guid productionBatchId);
    Task<ProductionRun> ConfirmBatchByproductsAsync(Guid productionRunId, Guid productionBatchId);
    Task<ProductionRun> ConfirmSupplyBatchAsync(Guid productionRunId, Guid productionBatchId, Guid productionRunSupplyBatchId, decimal crackedQuantity, decimal dirtyQuantity);
    /// <summary>
    /// Counting is keyed by grader and GTIN. Only the Quantity counter takes isManual; the reported
    /// counter does not.
    /// </summary>
    Task<ProductionRun> IncrementProductionRunProductReportedQuantityByEggGraderIdAsync(Guid eggGraderId, string gtin);
    Task<ProductionRun> IncrementProductionRunProductQuantityByEggGraderIdAsync(Guid eggGraderId, string gtin, bool isManual);
}
