/*
 * Holds one stock level a replenishment can draw from.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ProductionReplenishmentLineModel(StockLevel stockLevel)
{
    public StockLevel StockLevel { get; } = stockLevel;
}
