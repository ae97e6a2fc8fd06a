/*
 * Operation type row tied to a pack spec by id.
 */
namespace Shared.Data.Entities;

public class PackSpecOperationType : BaseDbEntity
{
    public Guid? PackSpecId { get; set; }
}
