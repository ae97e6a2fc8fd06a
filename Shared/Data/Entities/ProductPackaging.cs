/*
 * Packaging of a product with a GTIN, a quantity and its packaging lines.
 */
namespace Shared.Data.Entities;

public class ProductPackaging : BaseDbEntity
{
    public Guid? ProductId { get; set; }
    public string? GTIN { get; set; }
    public decimal Quantity { get; set; }
    public List<ProductPackagingLine>? ProductPackagingLines { get; set; }
}
