using Shared.Common;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// The generic operations of a back end service over its repository. Writes raise the created,
/// updated or deleted event with the saved entity once they have succeeded.
/// </summary>
public abstract class DBBaseEntityService<T> where T : BaseDbEntity
{
    protected readonly AppDbContext _dbContext;
    protected readonly IBaseEntityRepository<T> _repository;
    protected readonly IEntityEventStore _entityEventStore;

    protected DBBaseEntityService(AppDbContext dbContext, IBaseEntityRepository<T> repository, IEntityEventStore entityEventStore)
    {
        _dbContext = dbContext;
        _repository = repository;
        _entityEventStore = entityEventStore;
    }

    public async Task<T?> FindByIdAsync(Guid id, string[]? includes = null)
    {
        return await _repository.FindByIdAsync(id, includes);
    }

    public async Task<List<T>> GetAllAsync(string[]? includes = null, bool includeDeleted = false)
    {
        return await _repository.GetAllAsync(includes, includeDeleted);
    }

    public async Task<List<T>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false)
    {
        return await _repository.GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    }

    public async Task<PaginatedResult<T>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, string[]? includes = null)
    {
        var items = await _repository.GetPaginatedAsync(pageNumber, pageSize, search, includes);
        return Page(items, await _repository.GetCountAsync(search), pageNumber, pageSize);
    }

    public async Task<PaginatedResult<T>> GetPaginated2Async(int pageNumber, int pageSize, string? search = null, List<OrderCriterion<T>>? orderCriteria = null, string[]? includes = null)
    {
        var items = await _repository.GetPaginated2Async(pageNumber, pageSize, search, orderCriteria, includes);
        return Page(items, await _repository.GetCountAsync(search), pageNumber, pageSize);
    }

    public async Task<T?> GetFirstAsync(List<OrderCriterion<T>>? orderCriteria = null, string[]? includes = null)
    {
        return await _repository.GetFirstAsync(orderCriteria, includes);
    }

    public async Task<T?> GetLastAsync(List<OrderCriterion<T>>? orderCriteria = null, string[]? includes = null)
    {
        return await _repository.GetLastAsync(orderCriteria, includes);
    }

    public async Task<T?> GetNextAsync(Guid currentId, List<OrderCriterion<T>>? orderCriteria = null, string[]? includes = null)
    {
        return await _repository.GetNextAsync(currentId, orderCriteria, includes);
    }

    public async Task<T?> GetPreviousAsync(Guid currentId, List<OrderCriterion<T>>? orderCriteria = null, string[]? includes = null)
    {
        return await _repository.GetPreviousAsync(currentId, orderCriteria, includes);
    }

    public virtual async Task<T> AddAsync(T entity)
    {
        ReduceNavigations(entity);
        var result = await _repository.AddAsync(entity);
        await _entityEventStore.Raise(new EntityCreatedEvent<T>(result));
        return result;
    }

    public virtual async Task<T> UpdateAsync(T entity)
    {
        ReduceNavigations(entity);
        var result = await _repository.UpdateAsync(entity);
        await _entityEventStore.Raise(new EntityUpdatedEvent<T>(result));
        return result;
    }

    /// <summary>
    /// A null Id adds; any other Id updates, and throws when no row has it.
    /// </summary>
    public virtual async Task<T> SaveAsync(T entity)
    {
        return entity.Id == null ? await AddAsync(entity) : await UpdateAsync(entity);
    }

    /// <summary>
    /// A soft delete; false, and no event, when no row has the entity's Id.
    /// </summary>
    public virtual async Task<bool> DeleteAsync(T entity)
    {
        var deleted = await _repository.DeleteAsync(entity);
        if (deleted)
            await _entityEventStore.Raise(new EntityDeletedEvent<T>(entity));
        return deleted;
    }

    /// <summary>
    /// Saves each entity through SaveAsync, so a derived service's own save applies; each save is
    /// its own write, so a failure leaves the earlier ones stored.
    /// </summary>
    public async Task<(int createdCount, int updatedCount)> SaveManyAsync(List<T> entities)
    {
        int createdCount = 0, updatedCount = 0;
        foreach (var entity in entities)
        {
            if (entity.Id == null)
                createdCount++;
            else
                updatedCount++;

            await SaveAsync(entity);
        }

        return (createdCount, updatedCount);
    }

    /// <summary>
    /// Sets the foreign key of each reference navigation from the related entity's Id and clears
    /// the navigation, in the entity and in the entities of its collections, so that saving never
    /// inserts a related row a second time.
    /// </summary>
    protected void ReduceNavigations(BaseDbEntity entity)
    {
        foreach (var navigation in _dbContext.Model.FindEntityType(entity.GetType())!.GetNavigations())
        {
            var value = navigation.PropertyInfo!.GetValue(entity);
            if (navigation.IsCollection)
            {
                foreach (var child in (IEnumerable<BaseDbEntity>?)value ?? [])
                    ReduceNavigations(child);
            }
            else if (value is BaseDbEntity related && navigation.IsOnDependent)
            {
                navigation.ForeignKey.Properties[0].PropertyInfo!.SetValue(entity, related.Id);
                navigation.PropertyInfo.SetValue(entity, null);
            }
        }
    }

    protected static PaginatedResult<T> Page(List<T> items, int totalCount, int pageNumber, int pageSize)
    {
        return new PaginatedResult<T> { Items = items, TotalCount = totalCount, PageNumber = pageNumber, PageSize = pageSize };
    }
}
