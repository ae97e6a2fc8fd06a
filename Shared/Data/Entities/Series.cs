/*
 * Series row with a code and a name beyond the base members.
 */
namespace Shared.Data.Entities;

public class Series : BaseDbEntity
{
    public string? Code { get; set; }
    public string? Name { get; set; }
}
