/*
 * Customer address row that points to its customer by id only.
 */
namespace Shared.Data.Entities;

public class CustomerAddress : BaseDbEntity
{
    public Guid? CustomerId { get; set; }
}
