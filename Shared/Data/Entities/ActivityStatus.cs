/*
 * Activity status row with a code and a description, plus one fixed id.
 */
namespace Shared.Data.Entities;

public class ActivityStatus : BaseDbEntity
{
    public static readonly Guid ActiveId = new("0a110000-0000-0000-0000-000000000001");

    public string? Code { get; set; }
    public string? Description { get; set; }
}
