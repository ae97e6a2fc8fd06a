/*
 * Egg production system row that carries only a code beyond the base.
 */
namespace Shared.Data.Entities;

public class EggProductionSystem : BaseDbEntity
{
    public string? Code { get; set; }
}
