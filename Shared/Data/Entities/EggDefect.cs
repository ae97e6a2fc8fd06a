/*
 * Egg defect row; it declares only one fixed, static read-only id.
 */
namespace Shared.Data.Entities;

public class EggDefect : BaseDbEntity
{
    public static readonly Guid DirtyId = new("0a110000-0000-0000-0000-000000000002");
}
