/*
 * Carries the entity of type T that was just updated.
 */
using Shared.Data.Entities;

namespace Shared.Events;

public class EntityUpdatedEvent<T>(T entity) where T : BaseDbEntity
{
    public T Entity { get; } = entity;
}
