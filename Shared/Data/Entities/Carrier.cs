/*
 * Carrier row with a code, VAT number, name and active flag.
 */
namespace Shared.Data.Entities;

public class Carrier : BaseDbEntity
{
    public string? Code { get; set; }
    public string? VatNumber { get; set; }
    public string? Name { get; set; }
    public bool Active { get; set; }
}
