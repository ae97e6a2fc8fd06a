/*
 * Egg grader row with a name and optional track and lane counts.
 */
namespace Shared.Data.Entities;

public class EggGrader : BaseDbEntity
{
    public string? Name { get; set; }
    public int? NumTracks { get; set; }
    public int? NumLanes { get; set; }
}
