/*
 * Product with type, activity status, egg production system, grade and defect, a base unit plus
 * default purchase and sales units, a stock tracking type, and its egg sizes and extra units.
 */
namespace Shared.Data.Entities;

public class Product : BaseDbEntity
{
    public string? Name { get; set; }
    public Guid? ProductTypeId { get; set; }
    public ProductType? ProductType { get; set; }
    public Guid? ActivityStatusId { get; set; }
    public Guid? EggProductionSystemId { get; set; }
    public EggProductionSystem? EggProductionSystem { get; set; }
    public Guid? EggGradeId { get; set; }
    public Guid? EggDefectId { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public Guid? DefaultPurchaseUOMId { get; set; }
    public UOM? DefaultPurchaseUOM { get; set; }
    public Guid? DefaultSalesUOMId { get; set; }
    public UOM? DefaultSalesUOM { get; set; }
    /// <summary>
    /// Not nullable, unlike the other ids here, so it always holds a value.
    /// </summary>
    public Guid StockTrackingTypeId { get; set; }
    public StockTrackingType? StockTrackingType { get; set; }
    public List<ProductEggSizeMapping>? ProductEggSizeMappings { get; set; }
    /// <summary>
    /// DocumentLineModel.UomOptions offers UOM at factor 1, then each of these whose UOM is loaded.
    /// </summary>
    public List<ProductUom>? ProductUoms { get; set; }
}
