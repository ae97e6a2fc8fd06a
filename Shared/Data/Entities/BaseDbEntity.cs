/*
 * Base for stored rows: a nullable id, an update time and a deletion flag.
 */
namespace Shared.Data.Entities;

public abstract class BaseDbEntity
{
    public Guid? Id { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
