/*
 * Carries how many entities of type T were created, updated and deleted, without the entities
 * themselves.
 */
using Shared.Data.Entities;

namespace Shared.Events;

public class EntitiesChangedEvent<T>(int createdCount, int updatedCount, int deletedCount) where T : BaseDbEntity
{
    public int CreatedCount { get; } = createdCount;
    public int UpdatedCount { get; } = updatedCount;
    public int DeletedCount { get; } = deletedCount;
}
