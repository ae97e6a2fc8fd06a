/*
 * Unit filter on the active flag, unit type and ids to exclude.
 */
namespace Shared.Data.Filters;

public class UomFilter : IEntityFilter
{
    public bool? Active { get; set; }
    public string? UomType { get; set; }
    public List<Guid>? ExcludedIds { get; set; }
}
