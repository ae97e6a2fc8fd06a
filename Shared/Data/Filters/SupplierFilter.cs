/*
 * Supplier filter on activity, egg supply, product types and laying houses.
 */
namespace Shared.Data.Filters;

public class SupplierFilter : IEntityFilter
{
    public bool? Active { get; set; }
    public bool? SuppliesEggs { get; set; }
    public List<Guid>? ProductTypeIds { get; set; }
    public bool? HasLayingHouses { get; set; }
}
