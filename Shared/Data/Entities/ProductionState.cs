/*
 * Production state row holding only a code beyond the base.
 */
namespace Shared.Data.Entities;

public class ProductionState : BaseDbEntity
{
    public string? Code { get; set; }
}
