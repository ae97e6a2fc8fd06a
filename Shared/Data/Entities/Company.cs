/*
 * Company row carrying only the members inherited from the base entity.
 */
namespace Shared.Data.Entities;

public class Company : BaseDbEntity
{
}
