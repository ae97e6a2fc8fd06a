/*
 * Address row carrying only the shared id, update time and deletion flag.
 */
namespace Shared.Data.Entities;

public class Address : BaseDbEntity
{
}
