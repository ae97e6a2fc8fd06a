/*
 * Unit category row with a name beyond the base members.
 */
namespace Shared.Data.Entities;

public class UOMCategory : BaseDbEntity
{
    public string? Name { get; set; }
}
