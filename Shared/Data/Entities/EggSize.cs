/*
 * Egg size row that carries a code besides the base members.
 */
namespace Shared.Data.Entities;

public class EggSize : BaseDbEntity
{
    public string? Code { get; set; }
}
