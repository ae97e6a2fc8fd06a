/*
 * Contract for finding one lot type by its id, or null.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ILotTypeService
{
    Task<LotType?> FindByIdAsync(Guid id, string[]? includes = null);
}
