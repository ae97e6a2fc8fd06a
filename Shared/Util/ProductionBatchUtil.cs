using Shared.Data.Entities;

namespace Shared.Util;

public static class ProductionBatchUtil
{
    /// <summary>
    /// Whether the batch holds what a lot is made from: batch code, trade lot code, packing centre,
    /// sequence number and production date.
    /// </summary>
    public static bool IsComplete(ProductionBatch productionBatch) =>
        !string.IsNullOrWhiteSpace(productionBatch.BatchCode)
        && !string.IsNullOrWhiteSpace(productionBatch.TradeLotCode)
        && (productionBatch.PackingCenterLocationId ?? productionBatch.PackingCenterLocation?.Id) != null
        && productionBatch.LotSequenceNumber != null
        && productionBatch.ProductionDate != null;
}
