using Shared.Data.Entities;

namespace Shared.Common.Models;

/// <summary>
/// What a production run consumes of one raw-egg lot or packing material, with the stock it can
/// take it from.
/// </summary>
public class ProductionReplenishmentModel(Product product, List<ProductionReplenishmentLineModel> lines)
{
    public Product Product { get; } = product;
    public List<ProductionReplenishmentLineModel> Lines { get; } = lines;
}
