/*
 * Declares LotType storage with only the generic entity operations.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ILotTypeRepository : IBaseEntityRepository<LotType>
{
}
