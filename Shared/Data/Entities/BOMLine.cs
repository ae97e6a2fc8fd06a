/*
 * One component of a bill of materials: a product and its quantity.
 */
namespace Shared.Data.Entities;

public class BOMLine : BaseDbEntity
{
    public Guid? BOMId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal ProductQuantity { get; set; }
}
