/*
 * Product type with a code and a name, plus one fixed static id.
 */
namespace Shared.Data.Entities;

public class ProductType : BaseDbEntity
{
    public static readonly Guid RawEggId = new("0a110000-0000-0000-0000-000000000008");

    public string? Code { get; set; }
    public string? Name { get; set; }
}
