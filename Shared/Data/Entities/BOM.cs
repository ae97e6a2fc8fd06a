/*
 * Bill of materials for one product: a fresh-egg quantity plus its component lines.
 */
namespace Shared.Data.Entities;

public class BOM : BaseDbEntity
{
    public string? Name { get; set; }
    public Guid? ProductId { get; set; }
    public Product? Product { get; set; }
    public decimal FreshEggQuantity { get; set; }
    public List<BOMLine>? Lines { get; set; }
}
