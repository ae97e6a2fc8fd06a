/*
 * Unit of measure with a name, active flag, type text and one fixed id.
 */
namespace Shared.Data.Entities;

public class UOM : BaseDbEntity
{
    public static readonly Guid BaseUnitId = new("0a110000-0000-0000-0000-000000000009");

    public string? Name { get; set; }
    public bool Active { get; set; }
    public string? UomType { get; set; }
}
