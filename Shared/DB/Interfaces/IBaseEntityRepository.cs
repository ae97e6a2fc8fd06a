/*
 * Declares the generic contract each entity repository offers: reads by id, full and updated-since
 * reads, search, paging, ordered first, last, next and previous navigation, and add, sync, update
 * and delete writes. The second interface adds typed-filter overloads of the same operations, so a
 * repository bound to a filter type offers both sets. DBBaseEntityService calls the untyped
 * members and pairs each paginated read with GetCountAsync over the same search.
 */
using System.Linq.Expressions;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

/// <summary>
/// The generic entity store that DBBaseEntityRepository implements.
/// </summary>
public interface IBaseEntityRepository<TEntity>
    where TEntity : BaseDbEntity
{
    Expression<Func<TEntity, object>> GetLengthSelector(Expression<Func<TEntity, object>> stringSelector);
    Task<TEntity?> FindByIdAsync(Guid id, string[]? includes = null);
    Task<List<TEntity>> GetByIdsAsync(IEnumerable<Guid> ids, string[]? includes = null);
    Task<DateTime?> GetLastUpdatedAt();
    Task<DateTime?> GetLastUpdatedAtAsync(bool includeDeleted = false);
    Task<DateTime?> GetLastUpdatedAtAsync(IEntityFilter? filter = null, bool includeDeleted = false);
    Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, IEntityFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<TEntity>> GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    /// <summary>
    /// DBBaseEntityService uses this count as the TotalCount of a page from GetPaginatedAsync or
    /// GetPaginated2Async with the same search, so the count and the pages must treat search alike.
    /// </summary>
    Task<int> GetCountAsync(string? search = null);
    Task<List<TEntity>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, string[]? includes = null);
    Task<List<TEntity>> GetPaginated2Async(int pageNumber, int pageSize, string? search = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetFirstAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetLastAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetNextAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetPreviousAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity> AddAsync(TEntity entity);
    Task<List<TEntity>> AddManyAsync(List<TEntity> entities);
    Task<TEntity> AddOrUpdateAsync(TEntity entity);
    Task<TEntity> SyncAsync(TEntity entity);
    Task<List<TEntity>> SyncAllAsync(List<TEntity> incoming);
    Task<List<TEntity>> SyncManyAsync(List<TEntity> entities);
    /// <summary>
    /// DBBaseEntityService.SaveAsync sends entities with a non-null Id here and raises the updated
    /// event with the entity this returns.
    /// </summary>
    Task<TEntity> UpdateAsync(TEntity entity);
    Task<bool> DeleteAsync(TEntity entity);
    Task<bool> DeleteAsync(Guid id);
    Task<bool> DeleteManyAsync(Guid[] ids);
    /// <summary>
    /// Generic over T, so derived repositories can run it on their own narrowed queries;
    /// DBCustomerRepository and DBDocumentRepository call it only when the search has
    /// non-whitespace text.
    /// </summary>
    IQueryable<T> ApplySearch<T>(IQueryable<T> query, string search);
}

/// <summary>
/// The generic entity store with a typed filter, as DBBaseEntityRepository&lt;TEntity, TFilter&gt;
/// implements it.
/// </summary>
public interface IBaseEntityRepository<TEntity, TFilter> : IBaseEntityRepository<TEntity>
    where TEntity : BaseDbEntity
    where TFilter : class, IEntityFilter
{
    /// <summary>
    /// DBDocumentRepository supplies the filter logic behind these overloads by overriding
    /// ApplyFilters.
    /// </summary>
    Task<List<TEntity>> GetAllAsync(TFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<int> GetCountAsync(string? search = null, TFilter? filter = null);
    Task<List<TEntity>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, TFilter? filter = null, string[]? includes = null);
    Task<DateTime?> GetLastUpdatedAtAsync(TFilter? filter = null, bool includeDeleted = false);
    Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, TFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<TEntity?> GetFirstAsync(TFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetLastAsync(TFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetNextAsync(Guid currentId, TFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
    Task<TEntity?> GetPreviousAsync(Guid currentId, TFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null);
}
