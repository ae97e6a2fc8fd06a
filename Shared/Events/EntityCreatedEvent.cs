/*
 * Carries the entity of type T that was just created.
 */
using Shared.Data.Entities;

namespace Shared.Events;

public class EntityCreatedEvent<T>(T entity) where T : BaseDbEntity
{
    public T Entity { get; } = entity;
}
