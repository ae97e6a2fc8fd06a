/*
 * Generic EF Core repository for entities derived from BaseDbEntity. It covers lookups, filtered
 * and searched reads, paging, first/last and next/previous navigation, upserts, timestamp-based
 * sync and soft deletes. Read paths start from an AsNoTracking query and pass through ApplySearch,
 * the ApplyFilters hook, includes and ApplyOrderCriteria before running. Several reads load
 * navigation graphs afterwards through EfNoTrackingGraphLoader instead of Include. Ordering comes
 * from OrderCriterion lists that get an Id tiebreaker appended, so sorting, the inverted order
 * used for "last", and the next/previous comparison predicate all agree on one total order. Writes
 * save through the shared context as soon as they are made.
 */
using System.Data;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using Data.Entities.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.DB.Util;

namespace Shared.DB.Repositories;

/// <summary>
/// Subclasses customise behaviour by initialising SearchFields and DefaultOrder and by overriding
/// ApplyFilters, NormalizeCriteria or EnsureStableOrder.
/// </summary>
public class DBBaseEntityRepository<TEntity> : IBaseEntityRepository<TEntity>
    where TEntity : BaseDbEntity
{
    /// <summary>
    /// Every write here calls SaveChangesAsync on this context, which saves all changes the context
    /// has pending, not only those made through this repository.
    /// </summary>
    protected readonly AppDbContext _dbContext;
    protected readonly DbSet<TEntity> _dbSet;
    /// <summary>
    /// Selectors used by ApplySearch. Each must reduce, after unwrapping Convert nodes, to a member
    /// access, or GetMemberName throws. An empty array turns search off.
    /// </summary>
    protected virtual Expression<Func<TEntity, object>>[] SearchFields { get; init; } = [];
    /// <summary>
    /// Used whenever a caller passes no criteria. Even when empty, results end up ordered by Id
    /// ascending, because NormalizeCriteria appends Id.
    /// </summary>
    protected List<OrderCriterion<TEntity>> DefaultOrder { get; init; } = new();

    public DBBaseEntityRepository(AppDbContext dbContext)
    {
        _dbContext = dbContext;
        // The set is resolved once per repository instance and reused by every query below.
        _dbSet = _dbContext.Set<TEntity>();
    }

    /// <summary>
    /// The base version applies no filter. Subclasses turn IEntityFilter into Where clauses, and
    /// the read methods call this before ordering and paging.
    /// </summary>
    protected virtual IQueryable<TEntity> ApplyFilters(IQueryable<TEntity> query, IEntityFilter filter)
    {
        return query;
    }

    /// <summary>
    /// Each entry is a navigation path string passed to EF Include, so related data is loaded in
    /// the same query. The read methods that use EfNoTrackingGraphLoader load related data after
    /// the main query instead.
    /// </summary>
    protected IQueryable<TEntity> ApplyIncludes(IQueryable<TEntity> query, string[] includes)
    {
        foreach (var include in includes)
            query = query.Include(include);

        return query;
    }

    /// <summary>
    /// Turns e =&gt; e.Name into e =&gt; (object)e.Name.Length. For a string member the compiler
    /// emits no Convert, because string is already a reference type, so the body is the member
    /// access itself. If the body were typed object, Expression.Property would throw, since object
    /// has no Length.
    /// </summary>
    public Expression<Func<TEntity, object>> GetLengthSelector(
        Expression<Func<TEntity, object>> stringSelector)
    {
        // The new lambda reuses the original parameter so that the body built from it stays bound
        // to a parameter that belongs to the lambda.
        var param = stringSelector.Parameters[0];

        var stringBody = stringSelector.Body; // e.Name

        // e.Name.Length
        var lengthExpression = Expression.Property(stringBody, "Length");

        // Convert (int → object)
        var convert = Expression.Convert(lengthExpression, typeof(object));

        return Expression.Lambda<Func<TEntity, object>>(convert, param);
    }

    /// <summary>
    /// Value-typed members arrive wrapped in Convert-to-object, so one unary layer is peeled before
    /// the type check. A string member has no such wrapper and is tested directly.
    /// </summary>
    private bool IsStringProperty(Expression<Func<TEntity, object>> selector)
    {
        var body = selector.Body;

        if (body is UnaryExpression ue)
            body = ue.Operand; // <-- unwrap convert

        return body.Type == typeof(string);
    }

    /// <summary>
    /// isFirst forces a fresh OrderBy that replaces any earlier ordering. Otherwise the key is
    /// chained with ThenBy, but only when the source can be cast to IOrderedQueryable; if it
    /// cannot, OrderBy is used.
    /// </summary>
    protected IOrderedQueryable<TEntity> OrderBy(
        IQueryable<TEntity> query,
        Expression<Func<TEntity, object>> keySelector,
        SortDirection direction,
        bool isFirst)
    {
        var orderedQuery = query as IOrderedQueryable<TEntity>;

        if (isFirst || orderedQuery == null)
        {
            orderedQuery =
                direction == SortDirection.Asc
                    ? query.OrderBy(keySelector)
                    : query.OrderByDescending(keySelector);
        }
        else
        {
            orderedQuery =
                direction == SortDirection.Asc
                    ? orderedQuery.ThenBy(keySelector)
                    : orderedQuery.ThenByDescending(keySelector);
        }

        return orderedQuery;
    }

    /// <summary>
    /// Ordering always passes through NormalizeCriteria, so the Id tiebreaker is present. For
    /// example, [Name desc] becomes OrderByDescending(Name).ThenBy(Id).
    /// </summary>
    protected IQueryable<TEntity> ApplyOrderCriteria(
        IQueryable<TEntity> query,
        List<OrderCriterion<TEntity>> orderCriteria)
    {
        var normalized = NormalizeCriteria(orderCriteria).ToList();

        if (normalized.Count == 0)
            return query;

        orderCriteria = EnsureStableOrder(orderCriteria?.ToList()!);
        
        IOrderedQueryable<TEntity>? orderedQuery = null;

        // The first criterion starts the ordering and each later one is chained onto the previous
        // result. Sort priority therefore follows list order.
        for (var i = 0; i < normalized.Count; i++)
        {
            var criterion = normalized[i];
            var isFirst = i == 0;

            // The object-typed selector is retyped to its real key type, so the ordering method is
            // made generic over that type instead of object.
            var keySelector = ToTypedKeySelector(criterion.KeySelector);

            orderedQuery = ApplyQueryableOrder(
                orderedQuery ?? query,
                keySelector,
                criterion.Direction,
                isFirst);
        }

        return orderedQuery ?? query;
    }

    /// <summary>
    /// Copies the input into a new list, so a caller's list such as DefaultOrder is never modified.
    /// A null input becomes an empty list, which ends up holding just the Id criterion.
    /// </summary>
    protected virtual List<OrderCriterion<TEntity>> NormalizeCriteria(
        IEnumerable<OrderCriterion<TEntity>> criteria)
    {
        var list = criteria?.ToList() ?? new();

        // The check matches any member named Id at the outermost access. A selector like e =>
        // e.Owner.Id therefore also counts as having an Id, and no tiebreaker is added.
        var hasId = list.Any(c =>
        {
            if (RemoveConvert(c.KeySelector.Body) is MemberExpression m)
                return m.Member.Name == nameof(BaseDbEntity.Id);

            return false;
        });

        if (!hasId)
        {
            // Builds e => (object)e.Id from BaseDbEntity's Id getter. The Convert fits the
            // Func<TEntity, object> shape, and ToTypedKeySelector strips it again later.
            var param = Expression.Parameter(typeof(TEntity), "e");

            list.Add(new OrderCriterion<TEntity>(
                Expression.Lambda<Func<TEntity, object>>(
                    Expression.Convert(
                        Expression.Property(param,
                            typeof(BaseDbEntity)
                                .GetMethod($"get_{nameof(BaseDbEntity.Id)}")!),
                        typeof(object)),
                    param),
                SortDirection.Asc));
        }

        return list;
    }

    /// <summary>
    /// Picks the Queryable method by name and keeps the two-parameter overload (source, key
    /// selector). The extra overload that takes an IComparer is excluded. The method is then closed
    /// over the entity type and the real key type, e.g. OrderBy&lt;TEntity, Guid?&gt; for the Id
    /// criterion.
    /// </summary>
    private static IOrderedQueryable<TEntity> ApplyQueryableOrder(
        IQueryable<TEntity> source,
        LambdaExpression keySelector,
        SortDirection direction,
        bool isFirst)
    {
        var methodName =
            isFirst
                ? direction == SortDirection.Asc ? "OrderBy" : "OrderByDescending"
                : direction == SortDirection.Asc ? "ThenBy" : "ThenByDescending";

        var method = typeof(Queryable)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m =>
                m.Name == methodName &&
                m.GetParameters().Length == 2);

        var genericMethod =
            method.MakeGenericMethod(typeof(TEntity), keySelector.ReturnType);

        // Invoke calls the static method with no target instance. The result is cast back because
        // every one of the four chosen methods returns IOrderedQueryable.
        return (IOrderedQueryable<TEntity>)genericMethod
            .Invoke(null, [source, keySelector])!;
    }

    /// <summary>
    /// Strips all Convert layers and rebuilds the lambda with the same parameter and the member's
    /// own type. For example, e =&gt; (object)e.CreatedAt becomes a Func&lt;TEntity, DateTime&gt;.
    /// </summary>
    private LambdaExpression ToTypedKeySelector(Expression<Func<TEntity, object>> selector)
    {
        var param = selector.Parameters[0];
        var body = RemoveConvert(selector.Body);

        return Expression.Lambda(
            typeof(Func<,>).MakeGenericType(typeof(TEntity), body.Type),
            body,
            param);
    }

    // FIND

    public async Task<TEntity?> FindByIdAsync(Guid id, string[]? includes = null)
    {
        // The entity is read untracked. Only when it exists are the requested navigation paths
        // loaded onto it, so a missing id returns null without loading anything or logging.
        var sw = Stopwatch.StartNew();

        var entity = await _dbSet
            .AsNoTracking()
            .Where(entity => entity.Id == id)
            .FirstOrDefaultAsync();

        if (entity is null)
            return null;

        if (includes is not null)
        {
            await EfNoTrackingGraphLoader.LoadAsync(
                _dbContext,
                new[] { entity }, // must be materialized list
                includes);
        }

        sw.Stop();
        // Timing is written to the console and includes both the main query and the graph load.
        Console.WriteLine(
            $"FindByIdAsync for {typeof(TEntity).Name} took {sw.ElapsedMilliseconds} ms | Includes={(includes != null ? includes.Count().ToString() : "null")}");

        return entity;
    }

    public async Task<List<TEntity>> GetByIdsAsync(
        IEnumerable<Guid> ids,
        string[]? includes = null)
    {
        // The ids sequence is used as a Contains list when the query runs. Ids with no match are
        // simply absent from the result, and no ordering is applied, so row order is whatever the
        // database returns.
        var query = _dbSet
            .AsNoTracking()
            .Where(entity => ids.Contains(entity.Id.Value));

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.ToListAsync();
    }

    // GET

    public async Task<DateTime?> GetLastUpdatedAt()
    {
        // The nullable cast makes MaxAsync return null on an empty set instead of throwing. This
        // overload reads without AsNoTracking, but the aggregate materialises no entities.
        return await _dbSet
            .MaxAsync(entity => (DateTime?)entity.UpdatedAt);
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(bool includeDeleted = false)
    {
        // Passing null explicitly binds to the filter overload, with filtering skipped.
        return await GetLastUpdatedAtAsync(null, includeDeleted);
    }

    public async Task<DateTime?> GetLastUpdatedAtAsync(IEntityFilter? filter = null, bool includeDeleted = false)
    {
        /* 
         * This query loads no rows
         * generates:
         *
            SELECT MAX([s].[UpdatedAt])
            FROM [Subscribers] AS [s]"
         */

        var query = _dbSet.AsNoTracking();
        
        if (filter != null)
            query = ApplyFilters(query, filter);

        // IgnoreQueryFilters removes only the model's global query filters. The Where clauses
        // already added by ApplyFilters still apply.
        if (includeDeleted)
            query = query.IgnoreQueryFilters();
        
        // Same nullable cast as above, so an empty or fully filtered set yields null.
        return await query.MaxAsync(entity => (DateTime?)entity.UpdatedAt);
    }

    public async Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false)
    {
        // Delegates with no filter. Named arguments keep includes and includeDeleted in their
        // proper slots.
        return await GetUpdatedSinceAsync(dateTime, null, includes, includeDeleted);
    }

    public async Task<List<TEntity>> GetUpdatedSinceAsync(DateTime dateTime, IEntityFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        /*
         * If you only need:
         * - data comparisons 
         * - projections
         * - count
         * - export
         * 
         * And you will NOT call SaveChanges on these entities
         * 
         * Use AsNoTracking to significantly improve performance 
         */ 
        
        var query = _dbSet.AsNoTracking().Where(entity => entity.UpdatedAt >= dateTime);

        if (filter != null)
            query = ApplyFilters(query, filter);
        
        if (includes != null)
            query = ApplyIncludes(query, includes);
        
        if (includeDeleted)
            query = query.IgnoreQueryFilters();
        
        return await query.ToListAsync();
    }

    public async Task<List<TEntity>> GetAllAsync(string[]? includes = null, bool includeDeleted = false)
    {
        // Public entry point without a filter; subclasses reach the filtered overload directly.
        return await GetAllAsync(null, includes, includeDeleted);
    }
    
    protected async Task<List<TEntity>> GetAllAsync(IEntityFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        var query = _dbSet.AsNoTracking();

        if (filter != null)
            query = ApplyFilters(query, filter);

        if (includeDeleted)
            query = query.IgnoreQueryFilters();
        
        // Ordering by DefaultOrder plus Id gives a deterministic row order for the whole list.
        query = ApplyOrderCriteria(query, DefaultOrder);

        // The stopwatch starts after the query has been composed, so it measures execution plus
        // graph loading only.
        var sw = Stopwatch.StartNew();

        var result = await query.ToListAsync();

        if (includes != null)
        {
            // Navigation paths are loaded onto the already materialised, untracked list in one
            // pass, instead of through Include in the main query.
            await EfNoTrackingGraphLoader.LoadAsync(
                _dbContext,
                result,
                includes);
        }
        
        sw.Stop();
        Console.WriteLine($"GetAllAsync for {typeof(TEntity).Name} took {sw.ElapsedMilliseconds} ms | Includes={(includes != null ? includes.Count().ToString() : "null")}");
        
        return result;
    }

    public async Task<int> GetCountAsync(string? search = null)
    {
        // Public overload without a filter.
        return await GetCountAsync(search, null);
    }

    /// <summary>
    /// Applies search and filter in the same way as GetPaginatedAsync, so the count matches the
    /// pages it returns. Global query filters are not ignored here.
    /// </summary>
    protected async Task<int> GetCountAsync(string? search = null, IEntityFilter? filter = null)
    {
        var query = _dbSet
            .AsNoTracking();

        if (!string.IsNullOrWhiteSpace(search))
            query = ApplySearch(query, search);

        if (filter != null)
            query = ApplyFilters(query, filter);

        return await query.CountAsync();
    }

    public async Task<List<TEntity>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, string[]? includes = null)
    {
        // Public overload without a filter.
        return await GetPaginatedAsync(pageNumber, pageSize, search, null, includes);
    }

    protected async Task<List<TEntity>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, IEntityFilter? filter = null, string[]? includes = null)
    {
        var query = _dbSet.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(search))
            query = ApplySearch(query, search);

        if (filter != null)
            query = ApplyFilters(query, filter);
        
        query = ApplyOrderCriteria(query, DefaultOrder);

        var sw = Stopwatch.StartNew();

        // Pages are 1-based. For example, pageNumber 3 with pageSize 20 skips 40 rows and takes
        // rows 41 to 60. The Id tiebreaker keeps page boundaries stable when earlier sort keys
        // tie.
        var result = await query
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        if (includes != null)
        {
            await EfNoTrackingGraphLoader.LoadAsync(
                _dbContext,
                result,
                includes);
        }
        
        sw.Stop();
        Console.WriteLine($"GetPaginatedAsync for {typeof(TEntity).Name} took {sw.ElapsedMilliseconds} ms | Includes={(includes != null ? includes.Count().ToString() : "null")}");
        
        return result;
    }

    /// <summary>
    /// Differs from GetPaginatedAsync in three ways: it takes caller-supplied order criteria, it
    /// loads navigations with Include in the same query, and it has no filter or timing.
    /// </summary>
    public async Task<List<TEntity>> GetPaginated2Async(int pageNumber, int pageSize, string? search = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        var query = _dbSet.AsNoTracking();

        if (includes != null)
            query = ApplyIncludes(query, includes);
            
        if (!string.IsNullOrWhiteSpace(search))
            query = ApplySearch(query, search);
        
        // The caller's criteria replace DefaultOrder entirely rather than extending it; Id is
        // still appended when absent.
        query = ApplyOrderCriteria(query, orderCriteria ?? DefaultOrder);

        return await query
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();
    }

    public async Task<TEntity?> GetFirstAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // Public overload without a filter.
        return await GetFirstAsync(null, orderCriteria, includes);
    }
    
    protected async Task<TEntity?> GetFirstAsync(IEntityFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        var query = _dbSet.AsNoTracking();
        
        if (filter != null)
            query = ApplyFilters(query, filter);

        if (includes != null)
            query = ApplyIncludes(query, includes);
        
        query = ApplyOrderCriteria(query, orderCriteria ?? DefaultOrder);

        // Returns null when no row passes the filters.
        return await query.FirstOrDefaultAsync();
    }

    public async Task<TEntity?> GetLastAsync(List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // Public overload without a filter.
        return await GetLastAsync(null, orderCriteria, includes);
    }
    
    protected async Task<TEntity?> GetLastAsync(IEntityFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        var query = _dbSet.AsNoTracking();
        
        if (filter != null)
            query = ApplyFilters(query, filter);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        // Normalising first makes the Id tiebreaker part of the inverted order. ApplyOrderCriteria
        // then sees Id already present and does not append a second, ascending Id.
        var normalized = NormalizeCriteria(orderCriteria ?? DefaultOrder);

        // The last row is the first row of the reversed order. For example, [CreatedAt asc]
        // becomes [CreatedAt asc, Id asc], which inverts to [CreatedAt desc, Id desc].
        query = ApplyOrderCriteria(
            query,
            InvertOrder(normalized));

        return await query.FirstOrDefaultAsync();
    }


    public async Task<TEntity?> GetNextAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // Public overload without a filter.
        return await GetNextAsync(currentId, null, orderCriteria, includes);
    }
    
    protected async Task<TEntity?> GetNextAsync(Guid currentId, IEntityFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // The current row supplies the key values to compare against. FindByIdAsync goes through
        // the global query filters and ignores the filter argument, so a current row hidden by the
        // global filters yields null.
        var current = await FindByIdAsync(currentId);
        if (current == null)
            return null;

        var query = _dbSet.AsNoTracking();
        
        if (filter != null)
            query = ApplyFilters(query, filter);

        // Candidates are compared using the normalised criteria, including Id, so rows that tie on
        // every other key are still stepped through one at a time.
        var normalized = NormalizeCriteria(orderCriteria ?? DefaultOrder);

        var predicate = BuildComparisonPredicate(current, normalized, next: true);
        // A null predicate means every key value of the current row was null, so no comparison
        // could be built.
        if (predicate == null)
            return null;

        // Keeping only rows strictly after the current one, then sorting in the same direction,
        // makes the first row the immediate successor.
        query = ApplyOrderCriteria(query.Where(predicate), normalized);

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.FirstOrDefaultAsync();
    }

    public async Task<TEntity?> GetPreviousAsync(Guid currentId, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        // Public overload without a filter.
        return await GetPreviousAsync(currentId, null, orderCriteria, includes);
    }
    
    protected async Task<TEntity?> GetPreviousAsync(Guid currentId, IEntityFilter? filter = null, List<OrderCriterion<TEntity>>? orderCriteria = null, string[]? includes = null)
    {
        var current = await FindByIdAsync(currentId);
        if (current == null)
            return null;

        var query = _dbSet.AsNoTracking();
        
        if (filter != null)
            query = ApplyFilters(query, filter);

        var normalized = NormalizeCriteria(orderCriteria ?? DefaultOrder);

        // With next false, each strict comparison is flipped, so the predicate keeps rows strictly
        // before the current one.
        var predicate = BuildComparisonPredicate(current, normalized, next: false);
        if (predicate == null)
            return null;

        // Sorting the earlier rows in inverted order puts the nearest predecessor first.
        query = ApplyOrderCriteria(
            query.Where(predicate),
            InvertOrder(normalized));

        if (includes != null)
            query = ApplyIncludes(query, includes);
        
        return await query.FirstOrDefaultAsync();
    }

    // ADD

    public async Task<TEntity> AddAsync(TEntity entity)
    {
        // The entity is added and saved at once. The same instance is returned, now tracked by the
        // context.
        if (entity is null) 
            throw new ArgumentNullException(nameof(entity));

        await _dbSet.AddAsync(entity);
        await _dbContext.SaveChangesAsync();
        return entity;
    }
    
    public async Task<List<TEntity>> AddManyAsync(List<TEntity> entities)
    {
        // All entities are saved in a single SaveChangesAsync call, so either the whole batch is
        // saved or none of it is.
        _dbSet.AddRange(entities);
        await _dbContext.SaveChangesAsync();
        return entities;
    }

    public async Task<TEntity> AddOrUpdateAsync(TEntity entity)
    {
        // Id must be set. The null-forgiving access throws when it is not. A soft-deleted row
        // counts as existing, so it is updated rather than inserted again.
        var existing = await _dbSet.AsNoTracking().IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == entity.Id!.Value);
        // This lookup only decides between the two paths. UpdateAsync reads the row again, this
        // time tracked, before copying values.
        if (existing != null)
            return await UpdateAsync(entity);
        else
            return await AddAsync(entity);
    }

    /// <summary>
    /// Last writer wins on UpdatedAt. For example, an incoming stamp of 10:05 against a stored
    /// 10:00 updates the row, while equal stamps keep the stored row.
    /// </summary>
    public async Task<TEntity> SyncAsync(TEntity entity)
    {
        // Soft-deleted rows are looked up too, so a newer copy restores them.
        var existing = await _dbSet.AsNoTracking().IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == entity.Id!.Value);
        if (existing != null)
        {
            if (entity.UpdatedAt > existing.UpdatedAt)
                return await UpdateAsync(entity);

            // The stored copy returned here is untracked, because the lookup used AsNoTracking.
            return existing;
        }

        // If entity doesn't exist locally and is deleted
        // Then return it, no need to create new record just to mark it deleted
        if (entity.IsDeleted)
            return entity;

        return await AddAsync(entity);
    }

    /// <summary>
    /// Treats incoming as the complete set of rows. Stored rows missing from it are flagged
    /// IsDeleted, newer incoming rows overwrite stored ones, and unknown ids are inserted. The
    /// method returns the stored rows it loaded, not the newly inserted ones.
    /// </summary>
    public async Task<List<TEntity>> SyncAllAsync(List<TEntity> incoming)
    {
        // Disable change tracking during this operation
        var originalAutoDetect = _dbContext.ChangeTracker.AutoDetectChangesEnabled;
        // Automatic change detection is off while values are copied. The finally block restores
        // the previous setting even when the method throws.
        _dbContext.ChangeTracker.AutoDetectChangesEnabled = false;

        try
        {
            // Load existing DB entities
            // must be materialized list
            // Tracked, so that the values set below are saved.
            var existingList = await _dbContext.Set<TEntity>()
                .IgnoreQueryFilters()
                .ToListAsync();

            // ToDictionary throws if incoming holds duplicate ids. The Id!.Value access throws if
            // an incoming entity has no Id.
            var existing = existingList.ToDictionary(e => e.Id!.Value);

            var incomingDict = incoming.ToDictionary(e => e.Id!.Value);

            // Handle server deletions
            foreach (var dbEntity in existingList)
            {
                // Any stored row whose id does not appear in incoming is flagged deleted.
                if (!incomingDict.ContainsKey(dbEntity.Id!.Value))
                    dbEntity.IsDeleted = true;
            }

            // Upsert incoming
            foreach (var entity in incoming)
            {
                if (existing.TryGetValue(entity.Id!.Value, out var dbEntity))
                {
                    // Only a strictly newer incoming stamp replaces the stored values; equal or
                    // older stamps leave the row unchanged.
                    if (entity.UpdatedAt > dbEntity.UpdatedAt)
                    {
                        // ⚡ Update values directly without triggering EF detection repeatedly
                        _dbContext.Entry(dbEntity).CurrentValues.SetValues(entity);
                        dbEntity.IsDeleted = entity.IsDeleted;
                    }
                }
                else
                {
                    // Insert new entity
                    _dbSet.Add(entity);
                }
            }

            // Save changes in one batch; the flags set directly are detected once here.
            _dbContext.ChangeTracker.DetectChanges();
            // Inserts, overwrites and deletion flags are all written in this one save.
            await _dbContext.SaveChangesAsync();

            return existingList;
        }
        finally
        {
            // Restore original change tracking behavior
            _dbContext.ChangeTracker.AutoDetectChangesEnabled = originalAutoDetect;
        }
    }
    
    /// <summary>
    /// Partial sync: only the given entities are inserted or updated, and stored rows not in the
    /// list are left alone. The list passed in is returned.
    /// </summary>
    public async Task<List<TEntity>> SyncManyAsync(List<TEntity> entities)
    {
        // Ids are looked up 900 at a time, so each lookup query carries at most 900 ids in its
        // Contains list. For example, 2,000 entities give lookups of 900, 900 and 200 rows,
        // followed by one save.
        const int chunkSize = 900;

        // An empty list returns at once without touching the context.
        if(entities.Count == 0)
            return entities;

        // Disable change tracking during this operation
        var originalAutoDetect = _dbContext.ChangeTracker.AutoDetectChangesEnabled;
        _dbContext.ChangeTracker.AutoDetectChangesEnabled = false;

        try
        {
            foreach (var chunk in entities.Chunk(chunkSize))
            {
                // ⚡ Load DB entities in one query per chunk
                var chunkIds = chunk.Select(e => e.Id!.Value).ToList();

                // Only rows whose ids are in the current chunk are loaded, soft-deleted ones
                // included. They are tracked so that the changes below are saved.
                var existingList = await _dbContext.Set<TEntity>()
                    .IgnoreQueryFilters()
                    .Where(e => chunkIds.Contains(e.Id!.Value))
                    .ToListAsync();

                var existing = existingList.ToDictionary(e => e.Id!.Value);

                foreach (var entity in chunk)
                {
                    if (existing.TryGetValue(entity.Id!.Value, out var dbEntity))
                    {
                        if (entity.UpdatedAt > dbEntity.UpdatedAt)
                        {
                            // ⚡ Update values directly without triggering EF detection repeatedly
                            _dbContext.Entry(dbEntity).CurrentValues.SetValues(entity);
                        }

                        // The deletion flag is taken from the incoming entity even when its
                        // UpdatedAt is not newer, so a delete or restore always applies.
                        dbEntity.IsDeleted = entity.IsDeleted;
                    }
                    else
                    {
                        // Insert new entity
                        _dbSet.Add(entity);
                    }
                }
            }

            // 💾 Save all pending changes once
            _dbContext.ChangeTracker.DetectChanges();
            // Changes from every chunk build up in the context and are saved together. If an
            // exception occurs before this point, nothing is written.
            await _dbContext.SaveChangesAsync();

            return entities;
        }
        finally
        {
            // Restore original change tracking behavior
            _dbContext.ChangeTracker.AutoDetectChangesEnabled = originalAutoDetect;
        }
    }
    
    // UPDATE

    public async Task<TEntity> UpdateAsync(TEntity entity)
    {
        // Loads the stored row as a tracked entity, including rows hidden by global query filters,
        // and copies the caller's scalar values onto it. The method returns that tracked instance,
        // not the argument, and throws when the id is unknown.
        if (entity is null) throw new ArgumentNullException(nameof(entity));

        var existing = await _dbSet.IgnoreQueryFilters().Where(e => e.Id == entity.Id!.Value).FirstOrDefaultAsync();
        if (existing is null)
            throw new InvalidOperationException("Entity not found.");

        var entry = _dbContext.Entry(existing);
        entry.CurrentValues.SetValues(entity);

        if (existing is IHasConcurrencyVersion)
        {
            // The property is looked up by name on the entity entry.
            var versionProperty = entry.Property("ConcurrencyVersion");
            var version = ((IHasConcurrencyVersion)entity).ConcurrencyVersion;
            // The row is written with the caller's version plus one, e.g. a version of 4 is saved
            // as 5. If ConcurrencyVersion is configured as a concurrency token, EF compares the
            // stored value with the caller's version and throws DbUpdateConcurrencyException when
            // they differ.
            versionProperty.OriginalValue = version;
            versionProperty.CurrentValue = version + 1;
            versionProperty.IsModified = true;
        }
        
        await _dbContext.SaveChangesAsync();
        return existing;
    }
    
    // DELETE

    public async Task<bool> DeleteAsync(TEntity entity)
    {
        // An entity without an Id cannot refer to a stored row, so false is returned and no query
        // runs.
        if (!entity.Id.HasValue) 
            return false;

        return await DeleteAsync(entity.Id.Value);
    }
    
    public async Task<bool> DeleteAsync(Guid id)
    {
        // Soft delete. The row is read untracked, its flag is set, and UpdateAsync copies all of
        // the copy's values back onto the stored row. Rows that are missing or hidden by global
        // filters return false.
        var entity = await FindByIdAsync(id);
        if (entity == null)
            return false;

        entity.IsDeleted = true;
        await UpdateAsync(entity);
        return true;
    }

    public async Task<bool> DeleteManyAsync(Guid[] ids)
    {
        // The rows are read untracked. Update then attaches each one with every property marked
        // modified.
        var entities = await GetByIdsAsync(ids);
        var countOfUpdatedItems = 0;
        foreach (var entity in entities)
        {
            entity.IsDeleted = true;
            _dbSet.Update(entity);
            // Each entity is saved on its own. The returned flag reflects only the last save's
            // affected count, and an empty or unmatched id list gives false.
            countOfUpdatedItems = await _dbContext.SaveChangesAsync();
        }

        return countOfUpdatedItems > 0;
    }

    // UTIL

    public IQueryable<T> ApplySearch<T>(IQueryable<T> query, string search)
    {
        // Builds e => Like(lower(e.F1.ToString()), "%term%") || ... across all SearchFields. For
        // example, fields Name and Email with search "Ann" match rows where either field contains
        // "ann" in any case.
        if (SearchFields.Length == 0 || string.IsNullOrEmpty(search)) 
            return query;

        search = search.ToLower();

        // The parameter is typed T, and fields are found by member name on T. That is why only the
        // member name is taken from each TEntity selector.
        var parameter = Expression.Parameter(typeof(T), "e");
        Expression? combinedCondition = null;

        // for each field expression, build a condition
        foreach (var expression in SearchFields)
        {
            // e.Name.ToString().ToLower()
            var toStringExpression = Expression.Call(
                Expression.Call(Expression.PropertyOrField(parameter, GetMemberName(expression.Body)), "ToString", null),
                typeof(string).GetMethod("ToLower", new Type[] { }));

            // DbFunctionsExtensions.Like
            var likeMethod = typeof(DbFunctionsExtensions).GetMethod("Like", new[] { typeof(DbFunctions), typeof(string), typeof(string) } );
            // EF.Functions is a static property, so no instance expression is passed. It becomes
            // the first argument of the Like extension method.
            var efFunctionsProperty = Expression.Property(null, typeof(EF), "Functions");

            var searchTerm = $"%{search}%";
            var searchExpression = Expression.Constant(searchTerm);
            
            var containsExpression =  Expression.Call(null, likeMethod, efFunctionsProperty, toStringExpression, searchExpression);
                
            combinedCondition = combinedCondition == null 
                ? containsExpression 
                : Expression.OrElse(combinedCondition, containsExpression );
        }

        // The combined condition cannot be null here, because the early return already handled an
        // empty SearchFields.
        var lambdaExpression = Expression.Lambda<Func<T, bool>>(combinedCondition!, parameter);

        return query.Where(lambdaExpression);
    }
    
    /// <summary>
    /// Convert wrappers are unwrapped recursively. Only the outermost member's name is returned, so
    /// e =&gt; e.Address.City yields "City", which ApplySearch then looks up directly on the
    /// searched type. Any other expression shape throws.
    /// </summary>
    private string GetMemberName(Expression expression)
    {
        if (expression is MemberExpression memberExpression)
        {
            return memberExpression.Member.Name;
        }

        if (expression is UnaryExpression unaryExpression)
        {
            return GetMemberName(unaryExpression.Operand);
        }

        var expressionName = expression.ToString();
        var expressionType = expression.GetType().Name;
        throw new InvalidOperationException("Expression does not refer to a member. " +
                                            $"Expression type: {expressionType}. Details: {expressionName}");
    }
    
    /// <summary>
    /// Builds a keyset predicate over the ordered criteria. For [A asc, B asc, Id asc] with next
    /// true it produces A &gt; a OR (A == a AND B &gt; b) OR (A == a AND B == b AND Id &gt; id).
    /// Each Desc criterion and next false flips "&gt;" to "&lt;", and the flips cancel when both
    /// apply.
    /// </summary>
    protected Expression<Func<TEntity, bool>>? BuildComparisonPredicate(
        TEntity currentEntity,
        List<OrderCriterion<TEntity>> criteria,
        bool next)
    {
        var param = Expression.Parameter(typeof(TEntity), "e");

        Expression? finalPredicate = null;
        Expression? equalityChain = null;

        foreach (var criterion in criteria)
        {
            // Convert wrappers are stripped and the selector's own parameter is swapped for the
            // shared one, so all the terms can live in a single lambda.
            var memberExpr = RemoveConvert(criterion.KeySelector.Body);

            var memberBody = RemoveConvert(
                ReplaceParameter(memberExpr, param));

            // The selector is compiled and run against the current entity to read its key value.
            // This compiles once per criterion on every call.
            var value = criterion.KeySelector.Compile().Invoke(currentEntity);

            // A criterion whose current value is null adds neither a strict term nor an equality
            // term, so later terms do not require equality on it.
            if (value == null)
                continue;

            // The equality term uses a constant of the member's own, possibly nullable, type. The
            // strict comparison uses the non-nullable form.
            var constant =
                CreateTypedConstant(value, memberBody.Type);

            var nonNullableType =
                Nullable.GetUnderlyingType(memberBody.Type)
                ?? memberBody.Type;

            var constantUnderlying =
                CreateTypedConstant(value, nonNullableType);

            // Ascending with next, or descending with previous, means looking for larger values;
            // the other two combinations look for smaller ones.
            bool greater =
                criterion.Direction == SortDirection.Asc
                    ? next
                    : !next;

            // strictly greater / less
            var strictComparison =
                MakeComparison(memberBody, constantUnderlying, greater);

            // Each term requires all earlier keys to equal the current row's values, and then the
            // present key to be strictly beyond the current value.
            var andWithPrevious =
                equalityChain == null
                    ? strictComparison
                    : Expression.AndAlso(
                        equalityChain,
                        strictComparison);

            finalPredicate =
                finalPredicate == null
                    ? andWithPrevious
                    : Expression.OrElse(
                        finalPredicate,
                        andWithPrevious);

            // equality comparison
            var equalityComparison =
                Expression.Equal(memberBody, constant);

            equalityChain =
                equalityChain == null
                    ? equalityComparison
                    : Expression.AndAlso(
                        equalityChain,
                        equalityComparison);
        }

        if (finalPredicate == null)
            return null;

        return Expression.Lambda<Func<TEntity, bool>>(
            finalPredicate,
            param);
    }
    
    /// <summary>
    /// Expression.Constant takes the runtime type of the boxed value, so a Guid? arrives as a Guid.
    /// The Convert lifts it back to the member type, e.g. Convert(Constant(guid), Guid?).
    /// </summary>
    private static Expression CreateTypedConstant(
        object value,
        Type targetType)
    {
        var constant = Expression.Constant(value);

        if (constant.Type == targetType)
            return constant;

        return Expression.Convert(
            constant,
            targetType);
    }

    /// <summary>
    /// Strings are compared with string.Compare against zero. Nullable members are compared as
    /// HasValue &amp;&amp; Value compared to the right side, so rows with null in that column never
    /// pass a strict comparison. Any other type is compared directly after converting the right
    /// side to the member's type.
    /// </summary>
    private static Expression MakeComparison(
        Expression left,
        Expression rightUnderlying,
        bool greater)
    {
        // string comparison
        if (left.Type == typeof(string))
        {
            var compareCall =
                Expression.Call(
                    typeof(string).GetMethod(
                        nameof(string.Compare),
                        new[] { typeof(string), typeof(string) })!,
                    left,
                    Expression.Convert(
                        rightUnderlying,
                        typeof(string)));

            var zero = Expression.Constant(0);

            return greater
                ? Expression.GreaterThan(
                    compareCall,
                    zero)
                : Expression.LessThan(
                    compareCall,
                    zero);
        }

        // nullable comparison
        var underlying =
            Nullable.GetUnderlyingType(left.Type);

        if (underlying != null)
        {
            var hasValue =
                Expression.Property(
                    left,
                    "HasValue");

            var value =
                Expression.Property(
                    left,
                    "Value");

            var rightNonNullable =
                rightUnderlying.Type == underlying
                    ? rightUnderlying
                    : Expression.Convert(
                        rightUnderlying,
                        underlying);

            var strictComparison =
                MakeNonNullableComparison(
                    value,
                    rightNonNullable,
                    greater);

            return Expression.AndAlso(
                hasValue,
                strictComparison);
        }

        // non-nullable comparison
        var right =
            rightUnderlying.Type == left.Type
                ? rightUnderlying
                : Expression.Convert(
                    rightUnderlying,
                    left.Type);

        return MakeNonNullableComparison(
            left,
            right,
            greater);
    }
    
    /// <summary>
    /// Uses a typed CompareTo when the type declares one, and otherwise the &gt; and &lt;
    /// operators. For Guid this gives e.Id.Value.CompareTo(c) &gt; 0, since Guid defines
    /// CompareTo(Guid) but no ordering operators.
    /// </summary>
    private static Expression MakeNonNullableComparison(
        Expression left,
        Expression right,
        bool greater)
    {
        var type = left.Type;

        var compareToMethod = type.GetMethod(
            "CompareTo",
            new[] { type });

        if (compareToMethod != null)
        {
            var compareCall =
                Expression.Call(
                    left,
                    compareToMethod,
                    right);

            var zero = Expression.Constant(0);

            return greater
                ? Expression.GreaterThan(compareCall, zero)
                : Expression.LessThan(compareCall, zero);
        }

        return greater
            ? Expression.GreaterThan(left, right)
            : Expression.LessThan(left, right);
    }
    
    /// <summary>
    /// Appends an ascending Id criterion when none is present, using the same member-name test as
    /// NormalizeCriteria. Unlike that method, it modifies and returns the list it is given; only a
    /// null input gets a new list.
    /// </summary>
    protected virtual List<OrderCriterion<TEntity>> EnsureStableOrder(
        List<OrderCriterion<TEntity>> criteria)
    {
        if (criteria == null)
            criteria = new List<OrderCriterion<TEntity>>();

        var hasId = criteria.Any(c =>
        {
            if (RemoveConvert(c.KeySelector.Body) is MemberExpression m)
                return m.Member.Name == nameof(BaseDbEntity.Id);

            return false;
        });

        if (!hasId)
        {
            var param = Expression.Parameter(typeof(TEntity), "e");

            criteria.Add(new OrderCriterion<TEntity>(
                Expression.Lambda<Func<TEntity, object>>(
                    Expression.Convert(
                        Expression.Property(param,
                            typeof(BaseDbEntity)
                                .GetMethod($"get_{nameof(BaseDbEntity.Id)}")!),
                        typeof(object)),
                    param),
                SortDirection.Asc));
        }

        return criteria;
    }

    /// <summary>
    /// Strips every nested Convert and ConvertChecked layer, e.g. Convert(Convert(e.Id)) becomes
    /// e.Id.
    /// </summary>
    private Expression RemoveConvert(Expression expression)
    {
        while (expression.NodeType == ExpressionType.Convert ||
               expression.NodeType == ExpressionType.ConvertChecked)
        {
            expression = ((UnaryExpression)expression).Operand;
        }

        return expression;
    }

    /// <summary>
    /// Returns a new list with the same selectors in the same order and every direction flipped;
    /// the input list is not modified.
    /// </summary>
    private static List<OrderCriterion<TEntity>> InvertOrder(
        List<OrderCriterion<TEntity>> criteria)
    {
        return criteria
            .Select(c => 
                new OrderCriterion<TEntity>(
                    c.KeySelector, 
                    c.Direction == SortDirection.Asc 
                        ? SortDirection.Desc 
                        : SortDirection.Asc))
            .ToList();
    }
    
    // Helper visitor for replacing ParameterExpression
    private class ParameterReplacerVisitor : ExpressionVisitor
    {
        private readonly ParameterExpression _parameter;

        public ParameterReplacerVisitor(ParameterExpression parameter)
        {
            _parameter = parameter;
        }

        /// <summary>
        /// Every parameter node is replaced, whatever its name or identity, which suits selectors
        /// that have a single parameter.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
        {
            return _parameter;
        }
    }
    
    /// <summary>
    /// Rebinds an expression taken from another lambda to the given parameter, so terms from
    /// several selectors can share one lambda.
    /// </summary>
    private Expression ReplaceParameter(Expression expression, ParameterExpression newParameter)
    {
        return new ParameterReplacerVisitor(newParameter).Visit(expression);
    }
}
