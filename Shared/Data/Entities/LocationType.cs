/*
 * Location type with a name and flags for producing eggs and holding stock.
 */
namespace Shared.Data.Entities;

public class LocationType : BaseDbEntity
{
    public string? Name { get; set; }
    public bool ProducesEggs { get; set; }
    public bool HasStock { get; set; }
}
