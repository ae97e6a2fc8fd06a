/*
 * Declares ActivityStatus storage with only the generic entity operations.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IActivityStatusRepository : IBaseEntityRepository<ActivityStatus>
{
}
