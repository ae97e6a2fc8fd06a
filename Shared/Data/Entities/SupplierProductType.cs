/*
 * Links a supplier to a product type it supplies, by id and navigation.
 */
namespace Shared.Data.Entities;

public class SupplierProductType : BaseDbEntity
{
    public Guid? SupplierId { get; set; }
    public Guid? ProductTypeId { get; set; }
    public ProductType? ProductType { get; set; }
}
