/*
 * Material row belonging to a pack spec level by id.
 */
namespace Shared.Data.Entities;

public class PackSpecMaterial : BaseDbEntity
{
    public Guid? PackSpecLevelId { get; set; }
}
