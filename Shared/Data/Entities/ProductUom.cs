/*
 * Extra unit for a product, with the factor that relates it to the product.
 */
namespace Shared.Data.Entities;

public class ProductUom : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public Guid? UOMId { get; set; }
    public UOM? UOM { get; set; }
    public decimal Factor { get; set; }
}
