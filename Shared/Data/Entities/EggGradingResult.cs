/*
 * Grading result tied to a grader by id, with an optional maximum egg weight.
 */
namespace Shared.Data.Entities;

public class EggGradingResult : BaseDbEntity
{
    public Guid? EggGraderId { get; set; }
    public decimal? MaxEggWeight { get; set; }
}
