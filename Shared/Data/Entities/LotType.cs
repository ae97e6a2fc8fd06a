/*
 * Lot type row that declares three fixed static ids and no other members.
 */
namespace Shared.Data.Entities;

public class LotType : BaseDbEntity
{
    public static readonly Guid RawEggId = new("0a110000-0000-0000-0000-000000000005");
    public static readonly Guid FinishedProductId = new("0a110000-0000-0000-0000-000000000006");
    public static readonly Guid IndustryEggId = new("0a110000-0000-0000-0000-000000000007");
}
