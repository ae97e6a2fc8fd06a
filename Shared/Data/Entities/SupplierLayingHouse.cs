/*
 * Laying house row that belongs to a supplier through its id.
 */
namespace Shared.Data.Entities;

public class SupplierLayingHouse : BaseDbEntity
{
    public Guid? SupplierId { get; set; }
}
