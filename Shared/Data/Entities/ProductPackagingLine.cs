/*
 * One product and its quantity inside a product packaging, referred to by id.
 */
namespace Shared.Data.Entities;

public class ProductPackagingLine : BaseDbEntity
{
    public Guid? ProductPackagingId { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal Quantity { get; set; }
}
