/*
 * Filter criteria for carriers: only an optional active flag.
 */
namespace Shared.Data.Filters;

public class CarrierFilter : IEntityFilter
{
    public bool? Active { get; set; }
}
