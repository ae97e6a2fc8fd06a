/*
 * Supply status row holding only a code beyond the base.
 */
namespace Shared.Data.Entities;

public class ProductionRunSupplyStatus : BaseDbEntity
{
    public string? Code { get; set; }
}
