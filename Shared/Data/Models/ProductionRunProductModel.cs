using Shared.Data.Entities;

namespace Shared.Data.Models;

public class ProductionRunProductModel(ProductionRunProduct productionRunProduct)
{
    public Guid? Id => productionRunProduct.Id;
    public Product? Product => productionRunProduct.Product;
    public BOM? BOM => productionRunProduct.BOM;
    public ProductPackaging? ProductPackaging => productionRunProduct.ProductPackaging;
    public List<int> Lanes => productionRunProduct.Lanes;

    public decimal Quantity
    {
        get => productionRunProduct.Quantity;
        set => productionRunProduct.Quantity = value;
    }

    public decimal ReportedQuantity
    {
        get => productionRunProduct.ReportedQuantity;
        set => productionRunProduct.ReportedQuantity = value;
    }

    /// <summary>
    /// The batch that packs are counted on now: of those whose production batch is not awaiting
    /// confirmation, the newest (latest production date, then highest lot sequence number).
    /// </summary>
    public ProductionRunProductBatchModel? CurrentProductionRunProductBatch =>
        (productionRunProduct.ProductionRunProductBatches ?? [])
            .Where(b => b.ProductionBatch is { IsAwaitingConfirmation: false })
            .OrderByDescending(b => b.ProductionBatch!.ProductionDate)
            .ThenByDescending(b => b.ProductionBatch!.LotSequenceNumber)
            .Select(b => new ProductionRunProductBatchModel(b))
            .FirstOrDefault();

    public ProductionRunProduct GetEntity() => productionRunProduct;
}
