/*
 * Holds the include paths for loading a production run with the navigations it reads. Every prefix
 * of a deep path is also listed on its own, so ProductionRunProducts, .BOM, .BOM.Lines and
 * .BOM.Lines.Product each appear. The list covers what the run models here read, such as
 * ProductionState for the active filter and ProductionRunProductBatches.ProductionBatch for the
 * current batch.
 */
namespace Shared.Util;

/// <summary>
/// Where a listed navigation is left null, the models read its lists as empty and treat no product
/// as active.
/// </summary>
public static class ProductionRunUtil
{
    /// <summary>
    /// Every navigation that the production run service reads from a run.
    /// </summary>
    public static readonly string[] Includes =
    [
        "EggGrader",
        "OriginLocation",
        "ProductionBatches",
        "ProductionBatches.EggProductionSystem",
        "ProductionBatches.PackingCenterLocation",
        "ProductionBatches.ProductionRunSupplyBatches",
        "ProductionRunProducts",
        "ProductionRunProducts.ProductionState",
        "ProductionRunProducts.Product",
        "ProductionRunProducts.Product.ProductType",
        "ProductionRunProducts.Product.UOM",
        "ProductionRunProducts.BOM",
        "ProductionRunProducts.BOM.Lines",
        "ProductionRunProducts.BOM.Lines.Product",
        "ProductionRunProducts.BOM.Lines.Product.ProductType",
        "ProductionRunProducts.BOM.Lines.Product.UOM",
        "ProductionRunProducts.ProductPackaging",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product.ProductType",
        "ProductionRunProducts.ProductPackaging.ProductPackagingLines.Product.UOM",
        "ProductionRunProducts.ProductionRunProductBatches",
        "ProductionRunProducts.ProductionRunProductBatches.ProductionBatch",
        "ProductionRunSupplies",
        "ProductionRunSupplies.ProductionRunSupplyStatus",
        "ProductionRunSupplies.ProductionRunSupplyBatches",
        "ProductionRunSupplies.Pavillion",
        "ProductionRunSupplies.EggProductionSystem",
        "ProductionRunSupplies.Lot",
        "ProductionRunSupplies.Lot.Product",
        "ProductionRunSupplies.Lot.Product.ProductType",
    ];
}
