/*
 * Filter criteria for customers: only an optional active flag.
 */
namespace Shared.Data.Filters;

public class CustomerFilter : IEntityFilter
{
    public bool? Active { get; set; }
}
