/*
 * Row linking a product to a supplier, holding only the two ids.
 */
namespace Shared.Data.Entities;

public class ProductSupplier : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public Guid? SupplierId { get; set; }
}
