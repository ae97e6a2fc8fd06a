/*
 * Location with a name, an optional parent location and a type, plus flags saying whether it takes
 * in eggs, stores finished products or supplies production components, and whether it is active or
 * virtual. It also declares one fixed static id.
 */
namespace Shared.Data.Entities;

public class Location : BaseDbEntity
{
    public static readonly Guid ProductionId = new("0a110000-0000-0000-0000-000000000004");

    public string? Name { get; set; }
    public Guid? ParentId { get; set; }
    public Guid? TypeId { get; set; }
    public LocationType? Type { get; set; }
    public bool CanReceiveEggs { get; set; }
    public bool CanStoreFinishedProducts { get; set; }
    public bool CanSupplyProductionComponents { get; set; }
    public bool Active { get; set; }
    public bool IsVirtual { get; set; }
    public string? EggProducerCode { get; set; }
}
