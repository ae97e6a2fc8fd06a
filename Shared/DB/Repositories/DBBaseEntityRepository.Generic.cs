using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Generic repository base class for entities with a specific filter type.
/// TFilter must implement IEntityFilter to ensure it has the required base filtering properties.
/// </summary>
/// <typeparam name="TEntity">The entity type, which must inherit from BaseDbEntity</typeparam>
/// <typeparam name="TFilter">The filter type, which must implement IEntityFilter</typeparam>
public abstract class DBBaseEntityRepository<TEntity, TFilter>(AppDbContext dbContext)
    : DBBaseEntityRepository<TEntity>(dbContext),
        IBaseEntityRepository<TEntity, TFilter>
    where TEntity : BaseDbEntity
    where TFilter : class, IEntityFilter
{
    /// <summary>
    /// Applies entity-specific filters to the query using strongly-typed filter properties.
    /// </summary>
    protected abstract IQueryable<TEntity> ApplyFilters(IQueryable<TEntity> query, TFilter filter);

    /// <summary>
    /// Bridges the abstract strongly-typed ApplyFilters to the base class weakly-typed ApplyFilters.
    /// </summary>
    protected sealed override IQueryable<TEntity> ApplyFilters(
        IQueryable<TEntity> query,
        IEntityFilter filter
    )
    {
        // A filter of any other type fails fast with ArgumentException instead of being ignored,
        // so a wrong filter never silently returns unfiltered data.
        if (filter is not TFilter typedFilter)
        {
            throw new ArgumentException(
                $"Expected filter type {typeof(TFilter).Name}",
                nameof(filter)
            );
        }

        // Dispatches to the strongly-typed overload each concrete repository implements.
        return ApplyFilters(query, typedFilter);
    }

    /// <summary>
    /// Gets all entities that match the optional filter with strongly-typed filter support and optional includes.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="includes">Optional array of navigation property names to include</param>
    /// <param name="includeDeleted">Whether to include soft-deleted entities in the results</param>
    /// <returns>A list of entities that match the specified filter and include their specified related entities</returns>
    public new async Task<List<TEntity>> GetAllAsync(
        TFilter? filter = null,
        string[]? includes = null,
        bool includeDeleted = false
    )
    {
        // The typed filter reaches the base method as IEntityFilter and comes back through the
        // sealed bridge above, so entity-specific filtering is applied here too.
        return await base.GetAllAsync(filter, includes, includeDeleted);
    }

    /// <summary>
    /// Gets the count of entities that match the optional search and filter criteria with strongly-typed filter support.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="search">Optional search string to match against entity properties</param>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <returns>The number of entities that match the specified criteria</returns>
    public new async Task<int> GetCountAsync(string? search = null, TFilter? filter = null)
    {
        // Counting uses the same search and filter path as the paged query, so a count and its
        // pages stay consistent when called with the same arguments.
        return await base.GetCountAsync(search, filter);
    }

    /// <summary>
    /// Gets a paginated list of entities that match the optional search and filter criteria with strongly-typed filter support and optional includes.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="pageNumber">The page number to retrieve (1-based)</param>
    /// <param name="pageSize">The number of entities to return per page</param>
    /// <param name="search">Optional search string to match against entity properties</param>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="includes">Optional array of navigation property names to include</param>
    /// <returns>A list of entities for the specified page</returns>
    public new async Task<List<TEntity>> GetPaginatedAsync(
        int pageNumber,
        int pageSize,
        string? search = null,
        TFilter? filter = null,
        string[]? includes = null
    )
    {
        // Page numbers start at 1; paging, search and ordering are handled by the base class, with
        // the filter routed through the typed bridge.
        return await base.GetPaginatedAsync(pageNumber, pageSize, search, filter, includes);
    }

    /// <summary>
    /// Gets the timestamp of the most recently updated entity that matches the optional filter criteria with strongly-typed filter support.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="includeDeleted">Whether to include soft-deleted entities in the results</param>
    /// <returns>The UpdatedAt timestamp of the latest entity that matches the criteria, or null if no entities are found</returns>
    public new async Task<DateTime?> GetLastUpdatedAtAsync(
        TFilter? filter = null,
        bool includeDeleted = false
    )
    {
        // Returns null when no entity matches, so callers must handle an empty set before
        // comparing timestamps.
        return await base.GetLastUpdatedAtAsync(filter, includeDeleted);
    }

    /// <summary>
    /// Gets all entities updated after the specified date and time with strongly-typed filter support and optional includes.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="dateTime">The date and time to compare against entity UpdatedAt timestamps</param>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="includes">Optional array of navigation property names to include</param>
    /// <param name="includeDeleted">Whether to include soft-deleted entities in the results</param>
    /// <returns>A list of entities that were updated after the specified date and time</returns>
    public new async Task<List<TEntity>> GetUpdatedSinceAsync(
        DateTime dateTime,
        TFilter? filter = null,
        string[]? includes = null,
        bool includeDeleted = false
    )
    {
        // Soft-deleted rows are left out unless includeDeleted is true, so a sync caller that must
        // learn about deletions has to pass true.
        return await base.GetUpdatedSinceAsync(dateTime, filter, includes, includeDeleted);
    }

    /// <summary>
    /// Gets the first entity that matches optional filter and ordering criteria with strongly-typed filter support and optional includes.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="orderCriteria">Optional list of ordering criteria to apply</param>
    /// <param name="includes">Optional array of navigation property names to include</param>
    /// <returns>The first entity that matches the criteria, or null if no entity is found</returns>
    public new async Task<TEntity?> GetFirstAsync(
        TFilter? filter = null,
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null
    )
    {
        // The ordering criteria decide which entity counts as first; the filter is narrowed to
        // TFilter only at this typed surface.
        return await base.GetFirstAsync(filter, orderCriteria, includes);
    }

    /// <summary>
    /// Gets the last entity that matches optional filter and ordering criteria with strongly-typed filter support and optional includes.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="orderCriteria">Optional list of ordering criteria to apply (first item is primary sort)</param>
    /// <param name="includes">Optional array of navigation property names to include</param>
    /// <returns>The last entity that matches the criteria, or null if no entity is found</returns>
    public new async Task<TEntity?> GetLastAsync(
        TFilter? filter = null,
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null
    )
    {
        // The first ordering criterion is the primary sort; last is taken under that same
        // ordering.
        return await base.GetLastAsync(filter, orderCriteria, includes);
    }

    /// <summary>
    /// Gets the entity after the specified entity ID with strongly-typed filter support and optional includes.
    /// Returns null if the current entity is the last in the set.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="currentId">The ID of the current entity to find the next one after</param>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="orderCriteria">Optional list of ordering criteria to apply (first item is primary sort)</param>
    /// <param name="includes">Optional array of navigation property names to include</param>
    /// <returns>The next entity in sequence, or null if the current entity is the last</returns>
    public new async Task<TEntity?> GetNextAsync(
        Guid currentId,
        TFilter? filter = null,
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null
    )
    {
        // Sequence is defined by the filter and ordering criteria, so the same arguments must be
        // passed as when the list was shown or navigation will skip or repeat entities.
        return await base.GetNextAsync(currentId, filter, orderCriteria, includes);
    }

    /// <summary>
    /// Gets the entity before the specified entity ID with strongly-typed filter support and optional includes.
    /// Returns null if the current entity is the first in the set.
    /// This method overrides the base class to provide strongly-typed filter parameters.
    /// </summary>
    /// <param name="currentId">The ID of the current entity to find the previous one before</param>
    /// <param name="filter">Optional strongly-typed entity filter</param>
    /// <param name="orderCriteria">Optional list of ordering criteria to apply (first item is primary sort)</param>
    /// <param name="includes">Optional array of navigation property names to include</param>
    /// <returns>The previous entity in sequence, or null if the current entity is the first</returns>
    public new async Task<TEntity?> GetPreviousAsync(
        Guid currentId,
        TFilter? filter = null,
        List<OrderCriterion<TEntity>>? orderCriteria = null,
        string[]? includes = null
    )
    {
        // Returns null when currentId is already first under the given filter and ordering.
        return await base.GetPreviousAsync(currentId, filter, orderCriteria, includes);
    }
}
