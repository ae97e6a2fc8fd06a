/*
 * Declares UOM storage with the generic operations and UomFilter overloads.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface IUOMRepository : IBaseEntityRepository<UOM, UomFilter>
{
}
