/*
 * Country row with a two-letter ISO code and a name.
 */
namespace Shared.Data.Entities;

public class Country : BaseDbEntity
{
    public string? Iso2 { get; set; }
    public string? Name { get; set; }
}
