/*
 * Wraps a production run product batch. Quantity and ReportedQuantity read and write straight
 * through to the entity. ProductionBatch builds a new wrapper on each read, or is null when the
 * entity has no batch. GetEntity returns the same entity the setters change.
 */
using Shared.Data.Entities;

namespace Shared.Data.Models;

public class ProductionRunProductBatchModel(ProductionRunProductBatch productionRunProductBatch)
{
    public ProductionBatchModel? ProductionBatch =>
        productionRunProductBatch.ProductionBatch == null ? null : new ProductionBatchModel(productionRunProductBatch.ProductionBatch);

    public decimal Quantity
    {
        get => productionRunProductBatch.Quantity;
        set => productionRunProductBatch.Quantity = value;
    }

    public decimal ReportedQuantity
    {
        get => productionRunProductBatch.ReportedQuantity;
        set => productionRunProductBatch.ReportedQuantity = value;
    }

    public ProductionRunProductBatch GetEntity() => productionRunProductBatch;
}
