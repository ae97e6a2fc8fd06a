/*
 * Wraps a production run entity for reading. Each list property builds a new list of wrapper
 * models on every read, so adding to or removing from a returned list never changes the run.
 */
using Shared.Data.Entities;

namespace Shared.Data.Models;

public class ProductionRunModel(ProductionRun productionRun)
{
    public Guid? OriginLocationId => productionRun.OriginLocationId;
    public EggGrader? EggGrader => productionRun.EggGrader;

    /// <summary>
    /// A null collection on the entity gives an empty list rather than null, here and in the two
    /// lists below.
    /// </summary>
    public List<ProductionBatchModel> ProductionBatches =>
        [.. (productionRun.ProductionBatches ?? []).Select(b => new ProductionBatchModel(b))];

    public List<ProductionRunSupplyModel> ProductionRunSupplies =>
        [.. (productionRun.ProductionRunSupplies ?? []).Select(s => new ProductionRunSupplyModel(s))];

    /// <summary>
    /// The run's products in the "active" production state.
    /// </summary>
    public List<ProductionRunProductModel> ActiveProductionRunProducts =>
        [.. (productionRun.ProductionRunProducts ?? [])
            .Where(p => p.ProductionState?.Code == "active")
            .Select(p => new ProductionRunProductModel(p))];
}
