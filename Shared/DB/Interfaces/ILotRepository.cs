/*
 * Declares lot storage with LotFilter overloads and a nullable lookup by code.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ILotRepository : IBaseEntityRepository<Lot, LotFilter>
{
    Task<Lot?> FindByCodeAsync(string code, string[]? includes = null);
}
