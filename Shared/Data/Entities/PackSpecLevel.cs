/*
 * Level row belonging to a pack spec, referred to by id.
 */
namespace Shared.Data.Entities;

public class PackSpecLevel : BaseDbEntity
{
    public Guid? PackSpecId { get; set; }
}
