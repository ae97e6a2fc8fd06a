/*
 * Location filter criteria: ids to include or exclude, parent and type, the location's own flags
 * and its type's flags, and whether it is a root; every criterion is nullable or a nullable list.
 */
namespace Shared.Data.Filters;

public class LocationFilter : IEntityFilter
{
    public List<Guid>? Ids { get; set; }
    public Guid? ParentId { get; set; }
    public Guid? TypeId { get; set; }
    public bool? ProducesEggs { get; set; }
    public bool? HasStock { get; set; }
    public bool? CanReceiveEggs { get; set; }
    public bool? CanStoreFinishedProducts { get; set; }
    public bool? CanSupplyProductionComponents { get; set; }
    public bool? IsRoot { get; set; }
    public bool? Active { get; set; }
    public bool? IsVirtual { get; set; }
    public List<Guid>? ExcludedIds { get; set; }
}
