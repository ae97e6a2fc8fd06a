/*
 * Egg grade row; it declares only one fixed static id.
 */
namespace Shared.Data.Entities;

public class EggGrade : BaseDbEntity
{
    public static readonly Guid AId = new("0a110000-0000-0000-0000-000000000003");
}
