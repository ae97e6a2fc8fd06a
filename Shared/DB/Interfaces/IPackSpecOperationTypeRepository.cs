/*
 * Declares PackSpecOperationType storage, adding a read of those belonging to one pack spec.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackSpecOperationTypeRepository : IBaseEntityRepository<PackSpecOperationType>
{
    Task<List<PackSpecOperationType>> GetByPackSpecIdAsync(Guid packSpecId, string[]? includes = null);
}
