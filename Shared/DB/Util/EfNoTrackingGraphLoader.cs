/*
 * Attaches requested related entities to already-materialized root entities without EF change
 * tracking. It issues batched membership-filtered queries per navigation and key chunk instead of
 * one query per parent. LoadAsync turns dotted include paths into a tree and canonicalizes the
 * roots through an identity map held in GraphLoadCache. It then recurses through LoadNodeAsync,
 * which picks principal-to-dependent or dependent-to-principal loading for each child navigation,
 * assigns members through cached getters and setters, and descends into the loaded targets. The
 * identity map, keyed by hierarchy-root CLR type and primary-key value, is shared by every level,
 * so equal keys resolve to one instance. Composite keys, skip navigations and shadow key
 * properties throw.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Shared.DB.Util;

/// <summary>
/// EF Core graph loader for queries configured with AsNoTracking / AsNoTrackingWithIdentityResolution.
/// Loads roots + includes, batch-loads relationships, then canonicalizes by PK (identity map) to dedupe
/// semantically-equal entities without using EF tracking.
/// </summary>
public static class EfNoTrackingGraphLoader
{
    /// <summary>
    /// The filters single out the parameterless generic Set&lt;TEntity&gt;() overload returning
    /// DbSet&lt;TEntity&gt;, excluding the overload that takes a name argument; GetQueryableSet
    /// closes it per entity CLR type.
    /// </summary>
    private static readonly MethodInfo DbContextSetGeneric0 =
        typeof(DbContext).GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.Name == "Set")
            .Where(m => m.IsGenericMethodDefinition)
            .Where(m => m.GetGenericArguments().Length == 1)
            .Where(m => m.GetParameters().Length == 0)
            .Where(m => m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .First();


    /// <summary>
    /// Process-wide, thread-safe cache of compiled db =&gt; (IQueryable)db.Set&lt;T&gt;()
    /// delegates, one per entity CLR type; unlike GraphLoadCache, it outlives a single load call.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Func<DbContext, IQueryable>> SetFactories = new();

    /// <summary>
    /// Selects the Where overload whose predicate is Expression&lt;Func&lt;T,bool&gt;&gt;;
    /// requiring the delegate to be Func&lt;,&gt; rejects the indexed Func&lt;T,int,bool&gt;
    /// overload, which also has two parameters.
    /// </summary>
    private static readonly MethodInfo QueryableWhere =
        typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.Name == "Where")
            .Where(m => m.IsGenericMethodDefinition)
            .Where(m =>
            {
                var ps = m.GetParameters();
                if (ps.Length != 2) return false;
                var t0 = ps[0].ParameterType;
                if (!(t0.IsGenericType && t0.GetGenericTypeDefinition() == typeof(IQueryable<>))) return false;
                var t1 = ps[1].ParameterType;
                if (!(t1.IsGenericType && t1.GetGenericTypeDefinition() == typeof(Expression<>))) return false;
                // del is the lambda's delegate type; its last generic argument is the predicate's
                // return type.
                var del = t1.GetGenericArguments()[0];
                if (!(del.IsGenericType && del.GetGenericTypeDefinition() == typeof(Func<,>))) return false;
                return del.GetGenericArguments()[1] == typeof(bool);
            })
            .First();

    /// <summary>
    /// Single-argument overloads only, so each can be invoked by ApplyEfExtension with just the
    /// source query.
    /// </summary>
    private static readonly MethodInfo AsNoTrackingMethod =
        typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .Single(m => m.Name == "AsNoTracking" && m.GetParameters().Length == 1);

    private static readonly MethodInfo IgnoreAutoIncludesMethod =
        typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .Single(m => m.Name == "IgnoreAutoIncludes" && m.GetParameters().Length == 1);

    /// <summary>
    /// The generic definition taking (source, cancellationToken); ToObjectListAsync closes it per
    /// element type.
    /// </summary>
    private static readonly MethodInfo ToListAsyncMethod =
        typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .Where(m => m.Name == "ToListAsync")
            .Single(m => m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

    /// <summary>
    /// Uses default options and a fresh cache, so no identity map, accessor cache or
    /// loaded-navigation marks are shared with other calls.
    /// </summary>
    public static Task<IReadOnlyList<TEntity>> LoadAsync<TEntity>(
        DbContext db,
        IReadOnlyCollection<TEntity> roots,
        IEnumerable<string> includePaths,
        CancellationToken ct = default)
        where TEntity : class
        => LoadAsync(db, roots, includePaths, options: null, cache: null, ct);

    /// <summary>
    /// Returns one entry per input root, in input order, each being the canonical instance for that
    /// root's key. Roots sharing a primary key all become the same object and stay repeated in the
    /// result. For example, roots [a(Id 1), b(Id 1)] with an empty cache return [a, a]. If a
    /// supplied cache already holds an entity with Id 1, that cached object is returned in place of
    /// a.
    /// </summary>
    public static async Task<IReadOnlyList<TEntity>> LoadAsync<TEntity>(
        DbContext db,
        IReadOnlyCollection<TEntity> roots,
        IEnumerable<string> includePaths,
        GraphLoadOptions? options,
        GraphLoadCache? cache,
        CancellationToken ct = default)
        where TEntity : class
    {
        if (db == null) throw new ArgumentNullException(nameof(db));
        if (roots == null) throw new ArgumentNullException(nameof(roots));
        if (includePaths == null) throw new ArgumentNullException(nameof(includePaths));

        // A caller-supplied cache carries the identity map, accessor delegates and
        // loaded-navigation marks across calls, so entities from earlier loads are reused.
        options ??= new GraphLoadOptions();
        cache ??= new GraphLoadCache();

        // Empty input returns before the model lookup, so an unmapped TEntity is only reported
        // when there is at least one root.
        if (roots.Count == 0)
            return Array.Empty<TEntity>();

        var rootType = db.Model.FindEntityType(typeof(TEntity))
            ?? throw new InvalidOperationException($"Type {typeof(TEntity).Name} is not in the EF model.");

        // Build the include tree from the dotted paths; a shared prefix such as Orders in
        // "Orders.Lines" and "Orders.Customer" becomes one node, so it is loaded once.
        var includeTree = IncludeNode.Build(includePaths);

        // Canonicalize roots first (so root identity is already coherent before traversal).
        var canonicalRoots = new List<TEntity>(roots.Count);

        foreach (var r in roots)
        {
            // Keyless entity types pass through unchanged; keyed roots resolve to whichever
            // instance was first registered for their key.
            var shared = (TEntity)CanonicalizeIfPossible(rootType, r, cache, options);
            canonicalRoots.Add(shared);
        }

        // Roots are passed as plain objects because every level below works with untyped entities
        // and EF metadata rather than generics.
        await LoadNodeAsync(
            db,
            canonicalRoots.Cast<object>().ToList(),
            rootType,
            includeTree,
            cache,
            options,
            ct).ConfigureAwait(false);

        return canonicalRoots;
    }

    /// <summary>
    /// A trie of navigation names in which each node's children are the navigations to load from
    /// the entities reached at that node; the root node carries an empty name.
    /// </summary>
    private sealed class IncludeNode
    {
        public required string Name { get; init; }
        public Dictionary<string, IncludeNode> Children { get; } = new(StringComparer.Ordinal);

        public static IncludeNode Build(IEnumerable<string> includePaths)
        {
            var root = new IncludeNode { Name = "" };

            // Null, empty and whitespace-only paths are ignored, so an include list of only blanks
            // yields a root with no children and loads nothing.
            foreach (var p in includePaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                // Empty segments are dropped, so "A..B" and ".A.B" build the same branch as "A.B";
                // segments are not trimmed and match navigation names ordinally, so case and
                // spaces must be exact.
                var segments = p.Split('.', StringSplitOptions.RemoveEmptyEntries);
                var cur = root;
                foreach (var seg in segments)
                {
                    if (!cur.Children.TryGetValue(seg, out var next))
                    {
                        next = new IncludeNode { Name = seg };
                        cur.Children[seg] = next;
                    }

                    cur = next;
                }
            }

            return root;
        }
    }

    /// <summary>
    /// Loads one level of the include tree depth-first: each child navigation's whole subtree is
    /// finished before the next sibling starts. The identity map mutated along the way is what
    /// later levels and siblings use to recognise entities they have already seen.
    /// </summary>
    private static async Task LoadNodeAsync(
        DbContext db,
        List<object> parents,
        IEntityType parentType,
        IncludeNode node,
        GraphLoadCache cache,
        GraphLoadOptions options,
        CancellationToken ct)
    {
        // Stops at leaves of the include tree or when a previous level produced no entities.
        if (parents.Count == 0 || node.Children.Count == 0)
            return;

        // Important: normalize the parent set so every incoming reference points to the canonical instance,
        // and then dedupe by PK so we load each unique parent once.
        parents = CanonicalizeAndDedupByPkIfPossible(parents, parentType, cache, options);

        // Load collection navigations first
        foreach (var child in node.Children.Values
            .OrderByDescending(n => IsCollectionNav(parentType, n.Name)))
        {
            // The ordering above puts collection navigations first, because true sorts above false
            // and ties keep insertion order. OrderByDescending evaluates every key before
            // yielding, so a misspelled navigation anywhere in this level throws before any query
            // runs.
            ct.ThrowIfCancellationRequested();

            // Resolve navigation metadata (reference/collection/skip)
            var navBase = ResolveNavigation(parentType, child.Name);

            // Skip navigations, such as many-to-many without an explicit join entity, are rejected
            // here, after ordering has already resolved them.
            if (navBase is ISkipNavigation)
            {
                throw new NotSupportedException(
                    $"Skip navigation '{parentType.ClrType.Name}.{child.Name}' not supported by this loader.");
            }

            // The cast holds because ResolveNavigation returns either an INavigation or an
            // ISkipNavigation, and the latter was just excluded.
            var nav = (INavigation)navBase;

            // related collects target entities both from navigations already populated and from
            // newly queried ones, and feeds the next level.
            var related = new List<object>();
            var needLoad = parents;

            // With remembering enabled, a parent whose pair of object and navigation name was
            // marked by an earlier pass is not queried again. Its current navigation contents are
            // reused instead. This matters when the same canonical entity is reached through two
            // include paths or through a shared cache.
            if (options.RememberLoadedNavigations)
            {
                needLoad = new List<object>(parents.Count);

                foreach (var p in parents)
                {
                    if (!TryCollectIfAlreadyLoaded(p, navBase, cache, related))
                        needLoad.Add(p);
                }
            }

            // When every parent was already marked, no query is issued for this navigation at all.
            if (needLoad.Count > 0)
            {
                var loaded = await LoadNavigationBatchAsync(db, needLoad, parentType, nav, cache, options, ct)
                    .ConfigureAwait(false);

                related.AddRange(loaded);

                // Marks are added only after the batch completes, so an exception during loading
                // leaves these parents unmarked for a retry.
                if (options.RememberLoadedNavigations)
                    MarkLoaded(needLoad, navBase, cache);
            }

            // Canonicalize + dedupe the related entities by their target PK (this is where identity consolidation happens)
            var canonicalRelated = CanonicalizeAndDedupByPkIfPossible(related, nav.TargetEntityType, cache, options);

            // The related list is canonical and deduplicated, so each target entity is expanded
            // once at the next level even when several parents point to it.
            await LoadNodeAsync(db, canonicalRelated, nav.TargetEntityType, child, cache, options, ct).ConfigureAwait(false);
        }
    }


    /// <summary>
    /// Regular navigations are looked up before skip navigations; a name matching neither throws,
    /// naming the CLR type and navigation.
    /// </summary>
    private static INavigationBase ResolveNavigation(IEntityType parentType, string navName)
    {
        var n = parentType.FindNavigation(navName) ?? (INavigationBase?)parentType.FindSkipNavigation(navName);

        return n ?? throw new InvalidOperationException(
            $"Navigation '{parentType.ClrType.Name}.{navName}' not found in EF model.");
    }

    /// <summary>
    /// Used only to order sibling navigations; resolving here is what makes unknown names fail
    /// early.
    /// </summary>
    private static bool IsCollectionNav(IEntityType parentType, string navName)
        => ResolveNavigation(parentType, navName).IsCollection;


    /// <summary>
    /// Chooses the loading direction from where the navigation is declared. Only relationships with
    /// exactly one foreign-key column and one principal-key column reach either loader.
    /// </summary>
    private static async Task<List<object>> LoadNavigationBatchAsync(
        DbContext db,
        List<object> parents,
        IEntityType parentType,
        INavigation nav,
        GraphLoadCache cache,
        GraphLoadOptions options,
        CancellationToken ct)
    {
        var fk = nav.ForeignKey;

        // Only single-column FK/PK relationships are handled
        if (fk.Properties.Count == 1 && fk.PrincipalKey.Properties.Count == 1)
        {
            // Navigation declared on the dependent: load the principals referenced by the parents' FK values
            if (nav.IsOnDependent)
                return await LoadDependentToPrincipalAsync(db, parents, parentType, nav, cache, options, ct).ConfigureAwait(false);

            // Navigation declared on the principal: load the dependents whose FK points to the parents' keys
            return await LoadPrincipalToDependentAsync(db, parents, parentType, nav, cache, options, ct).ConfigureAwait(false);
        }

        // Composite relationships are refused here rather than at query build time, before any
        // database work for this navigation.
        throw new NotSupportedException(
            $"Composite FK/PK not supported by the optimized path for '{parentType.ClrType.Name}.{nav.Name}'. " +
            $"Prefer single-column keys for this loader, or implement a provider-specific composite strategy.");
    }

    /// <summary>
    /// Handles navigations declared on the principal, such as a parent's child collection. It
    /// gathers distinct principal key values, queries dependents whose foreign key is among them,
    /// groups them by foreign key and assigns each principal its group. For example, principals
    /// with keys 1, 2 and 3 and dependents with foreign keys 1, 1 and 2 give principal 1 two items,
    /// principal 2 one, and principal 3 an emptied collection or a null reference.
    /// </summary>
    private static async Task<List<object>> LoadPrincipalToDependentAsync(
        DbContext db,
        List<object> principals,
        IEntityType principalType,
        INavigation nav,
        GraphLoadCache cache,
        GraphLoadOptions options,
        CancellationToken ct)
    {
        var fk = nav.ForeignKey;

        var principalKeyProp = fk.PrincipalKey.Properties[0];
        var dependentFkProp = fk.Properties[0];
        // The principal key's EF value comparer drives both the key set and the grouping
        // dictionary, so a dependent's foreign-key value must compare equal to the principal key
        // under that comparer to be matched.
        var relationshipComparer = new ValueComparerAdapter(principalKeyProp.GetValueComparer());

        var principalKeys = new HashSet<object>(relationshipComparer);

        foreach (var p in principals)
        {
            var k = ReadScalar(principalType, principalKeyProp, p, cache, options);
            // Principals whose key reads as null contribute nothing to the query.
            if (k != null) principalKeys.Add(k);
        }

        var keyList = principalKeys.ToList();

        var dependentType = nav.TargetEntityType;
        var dependentClr = dependentType.ClrType;

        var dependentsAll = new List<object>();

        // One query per chunk of keys. For example, 2,500 distinct keys with a batch size of 1,000
        // give three queries of 1,000, 1,000 and 500 keys; no keys means no query.
        foreach (var chunk in Chunk(keyList, options.InClauseBatchSize))
        {
            ct.ThrowIfCancellationRequested();

            // Each chunk starts from a fresh no-tracking query that ignores auto-includes, then
            // gets the foreign-key membership filter.
            var baseQuery = CreateBaseQuery(db, dependentClr);
            var queryable = ApplyContains(baseQuery, dependentClr, dependentFkProp, chunk);

            var loaded = await ToObjectListAsync(queryable, dependentClr, ct).ConfigureAwait(false);

            foreach (var dep in loaded)
            {
                // When the identity map already holds this key, the freshly read row is dropped in
                // favour of the cached instance. Scalar values already on that instance are kept,
                // not refreshed from the database.
                var shared = CanonicalizeIfPossible(dependentType, dep, cache, options);
                dependentsAll.Add(shared);
            }
        }

        // Groups the canonical dependents by foreign-key value so each principal's list is found
        // with one lookup.
        var dependentsByFkValue = new Dictionary<object, List<object>>(relationshipComparer);

        foreach (var dep in dependentsAll)
        {
            var fkValue = ReadScalar(dependentType, dependentFkProp, dep, cache, options);
            if (fkValue == null) continue;

            if (!dependentsByFkValue.TryGetValue(fkValue, out var bucket))
            {
                bucket = new List<object>();
                dependentsByFkValue.Add(fkValue, bucket);
            }

            bucket.Add(dep);
        }

        // Every principal is assigned, including those with no dependents, so navigations on them
        // are overwritten with empty results.
        foreach (var p in principals)
        {
            ct.ThrowIfCancellationRequested();

            var k = ReadScalar(principalType, principalKeyProp, p, cache, options);
            List<object> relatedList = [];

            // The bucket is handed to SetCollection, which copies its items into the entity's own
            // collection rather than storing the list itself.
            if (k != null && dependentsByFkValue.TryGetValue(k, out var depsShared))
                relatedList = depsShared;

            if (nav.IsCollection)
            {
                // Replaces the collection's contents; items already present that were not in this
                // batch are removed.
                SetCollection(p, nav, relatedList, cache, options);

                // Each dependent gets its back-reference to this principal, or is added to the
                // principal-facing collection if the inverse is a collection.
                if (options.SetInverseReferenceNavigations && nav.Inverse != null)
                {
                    foreach (var dep in relatedList)
                        TrySetInverseNavigation(dep, nav.Inverse, p, cache, options);
                }
            }
            else
            {
                // For a reference navigation on the principal side, only the first matching
                // dependent is attached; any others remain in the returned list but are not
                // linked. With no match, the reference is set to null.
                var single = relatedList.FirstOrDefault();
                SetReference(p, nav, single, cache, options);

                if (options.SetInverseReferenceNavigations && single != null)
                    TrySetInverseNavigation(single, nav.Inverse, p, cache, options);
            }
        }

        // Returns every loaded dependent across all principals; the caller deduplicates them by
        // primary key before recursing.
        return dependentsAll; // all loaded dependents for next includes
    }

    /// <summary>
    /// Handles navigations declared on the dependent, such as a child's reference to its parent.
    /// Principals already in the identity map are reused and only missing keys are queried. For
    /// example, dependents with foreign keys 1, 2, 2 and 5, with principal 2 already cached, query
    /// only 1 and 5.
    /// </summary>
    private static async Task<List<object>> LoadDependentToPrincipalAsync(
        DbContext db,
        List<object> dependents,
        IEntityType dependentType,
        INavigation nav,
        GraphLoadCache cache,
        GraphLoadOptions options,
        CancellationToken ct)
    {
        var fk = nav.ForeignKey;

        var dependentFkProp = fk.Properties[0];
        var principalKeyProp = fk.PrincipalKey.Properties[0];

        var principalType = nav.TargetEntityType;
        var principalClr = principalType.ClrType;

        // Both the lookup dictionary and the foreign-key set compare values with the principal
        // key's EF value comparer.
        var relationshipComparer = new ValueComparerAdapter(principalKeyProp.GetValueComparer());

        // Prefill from identity map by scanning cached entities of this principal's root type.
        var principalsByKey = new Dictionary<object, object>(relationshipComparer);

        // The principal key may be an alternate key rather than the primary key, so the map cannot
        // be looked up by key directly. It is scanned instead, reading the principal key property
        // from every cached entity of the hierarchy, at a cost proportional to the map's size.
        foreach (var existing in EnumerateCachedEntities(cache, principalType))
        {
            var k = ReadScalar(principalType, principalKeyProp, existing, cache, options);
            // If two cached entities report the same principal key value, the first one enumerated
            // is used.
            if (k != null && !principalsByKey.ContainsKey(k))
                principalsByKey.Add(k, existing);
        }

        // Collect all FK values needed by these dependents
        var fkSet = new HashSet<object>(relationshipComparer);

        foreach (var d in dependents)
        {
            var k = ReadScalar(dependentType, dependentFkProp, d, cache, options);
            if (k != null) fkSet.Add(k);
        }

        var fkValues = fkSet.ToList();

        // Only query missing principals
        var missing = fkValues.Where(v => !principalsByKey.ContainsKey(v)).ToList();

        foreach (var chunk in Chunk(missing, options.InClauseBatchSize))
        {
            ct.ThrowIfCancellationRequested();

            var baseQuery = CreateBaseQuery(db, principalClr);
            var queryable = ApplyContains(baseQuery, principalClr, principalKeyProp, chunk);

            var loaded = await ToObjectListAsync(queryable, principalClr, ct).ConfigureAwait(false);

            foreach (var pr in loaded)
            {
                // The key is read from the canonical instance, which may be an earlier cached
                // object rather than the row just read.
                var shared = CanonicalizeIfPossible(principalType, pr, cache, options);
                var k = ReadScalar(principalType, principalKeyProp, shared, cache, options);
                if (k != null && !principalsByKey.ContainsKey(k))
                    principalsByKey.Add(k, shared);
            }
        }

        // Assign to dependents
        foreach (var d in dependents)
        {
            ct.ThrowIfCancellationRequested();

            var fkValue = ReadScalar(dependentType, dependentFkProp, d, cache, options);

            // A null foreign key clears the reference, overwriting any principal previously
            // attached.
            if (fkValue == null)
            {
                SetReference(d, nav, null, cache, options);
                continue;
            }

            // A key with no loaded principal leaves principalShared null, so the reference is
            // cleared. This happens when the row does not exist or the query excluded it, for
            // example through a global query filter.
            principalsByKey.TryGetValue(fkValue, out var principalShared);

            SetReference(d, nav, principalShared, cache, options);

            // On the principal side this adds the dependent to an inverse collection or sets an
            // inverse reference; collections are only appended to.
            if (options.SetInverseReferenceNavigations && principalShared != null)
                TrySetInverseNavigation(principalShared, nav.Inverse, d, cache, options);
        }

        // Return all principals relevant to these fkValues
        var relatedPrincipals = new List<object>(fkValues.Count);
        foreach (var fkVal in fkValues)
        {
            if (principalsByKey.TryGetValue(fkVal, out var pr))
                relatedPrincipals.Add(pr);
        }

        return relatedPrincipals;
    }

    // ==========================
    // Canonicalization (identity map)
    // ==========================

    private static IEntityType GetRootEntityType(IEntityType t)
    {
        while (t.BaseType != null) t = t.BaseType; // derived => base
        // Walking up BaseType means every type in an inheritance hierarchy shares one identity
        // map, keyed by the hierarchy root's CLR type.
        return t;
    }

    /// <summary>
    /// Lazy enumeration of every canonical entity registered for the hierarchy; yields nothing when
    /// no map exists yet.
    /// </summary>
    private static IEnumerable<object> EnumerateCachedEntities(GraphLoadCache cache, IEntityType entityType)
    {
        var root = GetRootEntityType(entityType);
        if (!cache.IdentityMaps.TryGetValue(root.ClrType, out var map))
            yield break;

        foreach (var e in map.Entities.Values)
            yield return e;
    }

    /// <summary>
    /// Creates the hierarchy's map on first use, with a comparer built from whichever primary-key
    /// property the first caller passes; later callers get the existing map unchanged.
    /// </summary>
    private static IdentityMap GetIdentityMap(GraphLoadCache cache, IEntityType entityType, IProperty pkProp)
    {
        var root = GetRootEntityType(entityType);

        if (cache.IdentityMaps.TryGetValue(root.ClrType, out var map))
            return map;

        map = new IdentityMap(new ValueComparerAdapter(pkProp.GetValueComparer()));
        cache.IdentityMaps.Add(root.ClrType, map);
        return map;
    }


    /// <summary>
    /// Returns the first instance ever registered for this entity's primary key, registering the
    /// given entity if the key is new. For example, two separate objects both with Id 7 resolve to
    /// whichever was seen first. Keyless types are returned unchanged, and a null key value throws.
    /// </summary>
    private static object CanonicalizeIfPossible(IEntityType entityType, object entity, GraphLoadCache cache, GraphLoadOptions options)
    {
        var pk = entityType.FindPrimaryKey();
        if (pk == null) return entity;

        if (pk.Properties.Count != 1)
            throw new NotSupportedException($"Composite keys are not supported by the optimized path (entity {entityType.ClrType.Name}).");

        var pkProp = pk.Properties[0];
        var key = ReadScalar(entityType, pkProp, entity, cache, options);
        if (key is null) throw new InvalidOperationException($"Null key value for {entityType.ClrType.Name}.");

        var map = GetIdentityMap(cache, entityType, pkProp);

        if (map.Entities.TryGetValue(key, out var existing))
            return existing;

        map.Entities.Add(key, entity);
        return entity;
    }


    /// <summary>
    /// Maps each entity to its canonical instance and removes repeated references while keeping
    /// first-seen order. For example, [a(1), b(1), c(2), a(1)] with an empty map gives [a, c]; if
    /// the map already held x for key 1, the result is [x, c].
    /// </summary>
    private static List<object> CanonicalizeAndDedupByPkIfPossible(List<object> entities, IEntityType entityType, GraphLoadCache cache, GraphLoadOptions options)
    {
        var pk = entityType.FindPrimaryKey();
        if (pk == null) return entities;

        if (pk.Properties.Count != 1)
            throw new NotSupportedException($"Composite keys are not supported by the optimized path (entity {entityType.ClrType.Name}).");

        var pkProp = pk.Properties[0];
        var map = GetIdentityMap(cache, entityType, pkProp);

        // Reference equality is used so entity types that override Equals are not merged here
        // beyond what the key lookup already did.
        var seenRefs = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var result = new List<object>(entities.Count);

        foreach (var e in entities)
        {
            var key = ReadScalar(entityType, pkProp, e, cache, options);
            if (key is null)
                throw new InvalidOperationException($"Null key value for {entityType.ClrType.Name}.");

            if (!map.Entities.TryGetValue(key, out var canonical))
            {
                canonical = e;
                map.Entities.Add(key, canonical);
            }

            if (seenRefs.Add(canonical))
                result.Add(canonical);
        }

        return result;
    }

    // ==========================
    // "Already loaded" tracking for collection validity
    // ==========================

    private static bool TryCollectIfAlreadyLoaded(
        object parent,
        INavigationBase nav,
        GraphLoadCache cache,
        List<object> relatedOut)
    {
        // A marked parent has its current navigation contents collected into relatedOut; an
        // unmarked parent adds nothing and reports false.
        if (!cache.LoadedNavs.Contains((parent, nav.Name)))
            return false;

        CollectExistingNavValues(parent, nav, cache, relatedOut);
        return true;
    }

    /// <summary>
    /// Marks every parent in the batch, including those for which nothing was found, so empty
    /// results are also remembered.
    /// </summary>
    private static void MarkLoaded(List<object> parents, INavigationBase nav, GraphLoadCache cache)
    {
        foreach (var p in parents)
            cache.LoadedNavs.Add((p, nav.Name));
    }

    /// <summary>
    /// Appends what the navigation currently holds: nothing for null, each non-null item for a
    /// collection, or the single referenced entity.
    /// </summary>
    private static void CollectExistingNavValues(object parent, INavigationBase nav, GraphLoadCache cache, List<object> relatedOut)
    {
        var member = GetNavMemberOrThrow(nav);
        var get = GetGetter(cache, member);

        var current = get(parent);
        if (current == null) return;

        if (nav.IsCollection)
        {
            foreach (var item in (IEnumerable)current)
                if (item != null) relatedOut.Add(item);
            return;
        }

        relatedOut.Add(current);
    }

    // ==========================
    // CLR property/field access (getters/setters cached)
    // ==========================

    private static object? ReadScalar(IEntityType entityType, IProperty prop, object entity, GraphLoadCache cache, GraphLoadOptions options)
    {
        // Reads through the CLR property/field; shadow properties cannot be read without tracking.
        var member = (MemberInfo?)prop.PropertyInfo ?? prop.FieldInfo;
        // Key and foreign-key values are read from the object itself, so a property with no CLR
        // property or field cannot be read without change tracking.
        if (member == null)
            throw new NotSupportedException($"Shadow property '{entityType.ClrType.Name}.{prop.Name}' cannot be read when nothing is tracked. " +
                                            $"Expose the FK/PK as a CLR property/field or provide a custom loader.");

        // The getter is created once per member and reused from the cache on later reads.
        var get = GetGetter(cache, member);
        return get(entity);
    }

    /// <summary>
    /// Assigns a reference navigation, or null. Non-public property setters and fields are
    /// accepted; a property without any setter throws.
    /// </summary>
    private static void SetReference(object entity, INavigationBase nav, object? value, GraphLoadCache cache, GraphLoadOptions options)
    {
        var member = GetNavMemberOrThrow(nav);
        var set = TryGetSetter(cache, member);

        if (set == null)
            throw new NotSupportedException($"Navigation '{nav.Name}' on '{nav.DeclaringEntityType.ClrType.Name}' is not settable (no accessible setter/field).");

        set(entity, value);
    }

    /// <summary>
    /// The member's static type, which decides what collection instance SetCollection and
    /// AddToCollection may create.
    /// </summary>
    private static Type GetDeclaredMemberType(MemberInfo member)
        => member switch
        {
            PropertyInfo pi => pi.PropertyType,
            FieldInfo fi => fi.FieldType,
            _ => throw new NotSupportedException()
        };

    /// <summary>
    /// Picks the collection type to instantiate for a null collection navigation. For example, a
    /// concrete List&lt;T&gt; or ObservableCollection&lt;T&gt; with a parameterless constructor is
    /// created as-is, ICollection&lt;T&gt; gets a HashSet&lt;T&gt;, and IList&lt;T&gt; gets a
    /// List&lt;T&gt; because HashSet&lt;T&gt; is not assignable to it.
    /// </summary>
    private static object CreateCollectionInstance(Type declaredType, Type elementType)
    {
        // If declared as a concrete type (e.g., List<T> or HashSet<T>), use it
        if (!declaredType.IsInterface && !declaredType.IsAbstract &&
            declaredType.GetConstructor(Type.EmptyTypes) != null)
        {
            return Activator.CreateInstance(declaredType)!;
        }

        // Prefer HashSet<T> when assignable
        var hashSetT = typeof(HashSet<>).MakeGenericType(elementType);
        // Only reached for interfaces, abstract types or types without a parameterless
        // constructor.
        if (declaredType.IsAssignableFrom(hashSetT))
            return Activator.CreateInstance(hashSetT)!;

        // Fallback to List<T>; callers check that it is assignable to the declared type
        var listT = typeof(List<>).MakeGenericType(elementType);

        // May not fit the declared type, for example a custom abstract collection; callers check
        // assignability before storing it.
        return Activator.CreateInstance(listT)!;
    }

    /// <summary>
    /// A linear scan, so adding n items one at a time through AddToCollection costs O(n²)
    /// comparisons.
    /// </summary>
    private static bool ContainsByReference(IEnumerable seq, object value)
    {
        foreach (var x in seq)
            if (ReferenceEquals(x, value)) return true;
        return false;
    }


    /// <summary>
    /// Replaces a collection navigation's contents with the given values. An existing instance is
    /// reused, so collections initialised in constructors and exposed without a setter still work.
    /// A null collection is created only when a setter or field is available.
    /// </summary>
    private static void SetCollection(object entity, INavigationBase nav, List<object> values, GraphLoadCache cache, GraphLoadOptions options)
    {
        var member = GetNavMemberOrThrow(nav);
        var get = GetGetter(cache, member);
        var set = TryGetSetter(cache, member);

        var elementType = nav.TargetEntityType.ClrType;
        var current = get(entity);

        if (current == null)
        {
            if (set == null)
                throw new NotSupportedException($"Collection nav '{nav.Name}' is null and not settable.");

            var declaredType = GetDeclaredMemberType(member);
            var instance = CreateCollectionInstance(declaredType, elementType);

            // Guards against storing a fallback List<T> into a member whose declared type it does
            // not implement.
            if (!declaredType.IsInstanceOfType(instance))
                throw new NotSupportedException(
                    $"Cannot create a collection assignable to '{declaredType.FullName}' for nav '{nav.Name}'.");

            set(entity, instance);
            current = instance;
        }

        // Writable collection: prefer IList
        if (current is IList list)
        {
            // Clearing before adding makes the result reflect only this load, not earlier
            // contents.
            list.Clear();
            foreach (var v in values) list.Add(v);
            return;
        }

        // Generic ICollection<T>
        var collType = typeof(ICollection<>).MakeGenericType(elementType);
        // Covers writable collections that are not IList, such as HashSet<T>, by calling Clear and
        // Add through reflection on the closed ICollection<T> interface.
        if (collType.IsInstanceOfType(current))
        {
            var clear = collType.GetMethod("Clear")!;
            var add = collType.GetMethod("Add")!;
            clear.Invoke(current, null);
            foreach (var v in values) add.Invoke(current, new object?[] { v });
            return;
        }

        throw new NotSupportedException($"Collection nav '{nav.Name}' is not an IList/ICollection<T>.");
    }

    /// <summary>
    /// Sets the back-link from a loaded entity to the entity it was loaded for. A null inverse
    /// means the relationship has no navigation on the other side, so nothing is done.
    /// </summary>
    private static void TrySetInverseNavigation(object targetEntity, INavigationBase? inverse, object? value, GraphLoadCache cache,
        GraphLoadOptions options)
    {
        if (inverse == null) return;

        try
        {
            if (inverse.IsCollection)
            {
                // We can only *add* (cannot reliably remove without knowing old parent).
                AddToCollection(targetEntity, inverse, value, cache, options);
            }
            else
            {
                // Overwrites the inverse reference, replacing any entity previously assigned
                // there.
                SetReference(targetEntity, inverse, value, cache, options);
            }
        }
        catch
        {
            // best-effort inverse assignment: don't explode the load
        }
    }

    /// <summary>
    /// Appends one value to a collection navigation unless the same reference is already present,
    /// creating the collection first when it is null, following the same rules as SetCollection.
    /// </summary>
    private static void AddToCollection(object entity, INavigationBase nav, object? value, GraphLoadCache cache, GraphLoadOptions options)
    {
        var member = GetNavMemberOrThrow(nav);
        var get = GetGetter(cache, member);
        var set = TryGetSetter(cache, member);

        var elementType = nav.TargetEntityType.ClrType;
        var current = get(entity);

        if (current == null)
        {
            if (set == null)
                throw new NotSupportedException($"Collection nav '{nav.Name}' is null and not settable.");

            var declaredType = GetDeclaredMemberType(member);
            var instance = CreateCollectionInstance(declaredType, elementType);

            if (!declaredType.IsInstanceOfType(instance))
                throw new NotSupportedException(
                    $"Cannot create a collection assignable to '{declaredType.FullName}' for nav '{nav.Name}'.");

            set(entity, instance);
            current = instance;
        }

        // IList path
        if (current is IList list)
        {
            if (!ContainsByReference(list, value!))
                list.Add(value);
            return;
        }

        // ICollection<T> path
        var collType = typeof(ICollection<>).MakeGenericType(elementType);
        if (collType.IsInstanceOfType(current))
        {
            if (!ContainsByReference((IEnumerable)current, value!))
            {
                var add = collType.GetMethod("Add")!;
                add.Invoke(current, new object?[] { value });
            }
            return;
        }

        throw new NotSupportedException($"Collection nav '{nav.Name}' is not an IList/ICollection<T>.");
    }

    /// <summary>
    /// Navigations are accessed through their CLR property when present, otherwise their backing
    /// field; one with neither throws.
    /// </summary>
    private static MemberInfo GetNavMemberOrThrow(INavigationBase nav)
        => (MemberInfo?)nav.PropertyInfo ?? nav.FieldInfo
            ?? throw new NotSupportedException($"Navigation '{nav.Name}' has no CLR member (PropertyInfo/FieldInfo).");

    /// <summary>
    /// Accessors are cached per MemberInfo in the per-load cache, so each member is compiled or
    /// wrapped only once per cache.
    /// </summary>
    private static Func<object, object?> GetGetter(GraphLoadCache cache, MemberInfo member)
    {
        if (cache.Getters.TryGetValue(member, out var f))
            return f;

        f = member switch
        {
            PropertyInfo pi => CreateGetter(pi),
            FieldInfo fi => CreateGetter(fi),
            _ => throw new NotSupportedException()
        };

        cache.Getters[member] = f;
        return f;
    }

    /// <summary>
    /// Only successfully created setters are cached, so a property without a setter is looked up
    /// again on every call.
    /// </summary>
    private static Action<object, object?>? TryGetSetter(GraphLoadCache cache, MemberInfo member)
    {
        if (cache.Setters.TryGetValue(member, out var f))
            return f;

        var created = member switch
        {
            PropertyInfo pi => CreateSetterOrNull(pi),
            FieldInfo fi => CreateSetter(fi),
            _ => null
        };

        if (created != null)
            cache.Setters[member] = created;

        return created;
    }

    /// <summary>
    /// Public getters become compiled expression delegates that box value-type results; non-public
    /// getters fall back to PropertyInfo.GetValue on every call.
    /// </summary>
    private static Func<object, object?> CreateGetter(PropertyInfo pi)
    {
        var getter = pi.GetGetMethod(nonPublic: true);
        if (getter == null)
            throw new NotSupportedException($"Property '{pi.Name}' has no getter.");

        if (getter.IsPublic)
        {
            var p0 = Expression.Parameter(typeof(object), "o");
            var cast = Expression.Convert(p0, pi.DeclaringType!);
            var prop = Expression.Property(cast, pi);
            var body = Expression.Convert(prop, typeof(object));
            return Expression.Lambda<Func<object, object?>>(body, p0).Compile();
        }

        return o => pi.GetValue(o);
    }

    /// <summary>
    /// Same split as for properties: compiled access for public fields, FieldInfo.GetValue for the
    /// rest.
    /// </summary>
    private static Func<object, object?> CreateGetter(FieldInfo fi)
    {
        if (fi.IsPublic)
        {
            var p0 = Expression.Parameter(typeof(object), "o");
            var cast = Expression.Convert(p0, fi.DeclaringType!);
            var field = Expression.Field(cast, fi);
            var body = Expression.Convert(field, typeof(object));
            return Expression.Lambda<Func<object, object?>>(body, p0).Compile();
        }

        return o => fi.GetValue(o);
    }

    /// <summary>
    /// Returns null only when the property has no setter at all; a private or internal setter is
    /// used through reflection.
    /// </summary>
    private static Action<object, object?>? CreateSetterOrNull(PropertyInfo pi)
    {
        var setter = pi.GetSetMethod(nonPublic: true);
        if (setter == null)
            return null;

        if (setter.IsPublic)
        {
            var p0 = Expression.Parameter(typeof(object), "o");
            var p1 = Expression.Parameter(typeof(object), "v");

            var cast0 = Expression.Convert(p0, pi.DeclaringType!);
            // The incoming value is converted to the property's type inside the compiled delegate,
            // so a value of the wrong type fails at assignment.
            var cast1 = Expression.Convert(p1, pi.PropertyType);

            var assign = Expression.Assign(Expression.Property(cast0, pi), cast1);
            return Expression.Lambda<Action<object, object?>>(assign, p0, p1).Compile();
        }

        return (o, v) => pi.SetValue(o, v);
    }

    /// <summary>
    /// Fields always yield a setter: compiled for public fields, FieldInfo.SetValue otherwise.
    /// </summary>
    private static Action<object, object?> CreateSetter(FieldInfo fi)
    {
        if (fi.IsPublic)
        {
            var p0 = Expression.Parameter(typeof(object), "o");
            var p1 = Expression.Parameter(typeof(object), "v");

            var cast0 = Expression.Convert(p0, fi.DeclaringType!);
            var cast1 = Expression.Convert(p1, fi.FieldType);

            var assign = Expression.Assign(Expression.Field(cast0, fi), cast1);
            return Expression.Lambda<Action<object, object?>>(assign, p0, p1).Compile();
        }

        return (o, v) => fi.SetValue(o, v);
    }

    /// <summary>
    /// Every batch query is no-tracking and ignores navigations configured for automatic inclusion,
    /// so only the explicitly requested navigations are attached, and by this loader.
    /// </summary>
    private static IQueryable CreateBaseQuery(DbContext db, Type clrType)
    {
        IQueryable q = GetQueryableSet(db, clrType);
        q = ApplyEfExtension(q, clrType, AsNoTrackingMethod);
        q = ApplyEfExtension(q, clrType, IgnoreAutoIncludesMethod);
        return q;
    }

    /// <summary>
    /// The compiled Set&lt;T&gt;() delegate is built once per CLR type for the whole process and
    /// then invoked for the given context.
    /// </summary>
    private static IQueryable GetQueryableSet(DbContext db, Type entityClrType)
    {
        var factory = SetFactories.GetOrAdd(entityClrType, t =>
        {
            var dbParam = Expression.Parameter(typeof(DbContext), "db");

            // db.Set<TEntity>()
            var call = Expression.Call(dbParam, DbContextSetGeneric0.MakeGenericMethod(t));

            // (DbContext db) => (IQueryable)db.Set<TEntity>()
            var cast = Expression.Convert(call, typeof(IQueryable));
            return Expression.Lambda<Func<DbContext, IQueryable>>(cast, dbParam).Compile();
        });

        return factory(db);
    }

    /// <summary>
    /// Closes a single-argument generic EF extension over the element type and invokes it
    /// statically on the untyped query.
    /// </summary>
    private static IQueryable ApplyEfExtension(IQueryable source, Type elementType, MethodInfo genericExtension)
    {
        var m = genericExtension.MakeGenericMethod(elementType);
        return (IQueryable)m.Invoke(null, new object?[] { source })!;
    }

    /// <summary>
    /// Coerces a key value to the property's underlying type so the constant array has the exact
    /// element type the expression needs. For example, an int 3 becomes an enum member through
    /// Enum.ToObject, a string becomes a Guid through Guid.Parse, and a long 5 becomes an int
    /// through Convert.ChangeType with the invariant culture.
    /// </summary>
    private static object? ConvertToTypeOrThrow(object? value, Type targetType)
    {
        if (value is null) return null;

        var nonNullTarget = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // Fast-path
        if (nonNullTarget.IsInstanceOfType(value))
            return value;

        // Enums
        if (nonNullTarget.IsEnum)
        {
            // Enum names are matched ignoring case; numeric values are mapped to the enum's
            // underlying value.
            if (value is string s) return Enum.Parse(nonNullTarget, s, ignoreCase: true);
            return Enum.ToObject(nonNullTarget, value);
        }

        // Guid from string
        if (nonNullTarget == typeof(Guid) && value is string gs)
            return Guid.Parse(gs);

        // Convert common primitives
        try
        {
            return Convert.ChangeType(value, nonNullTarget, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            if (value.GetType() == nonNullTarget)
                return value;

            throw new InvalidCastException(
                $"Cannot convert value of type '{value.GetType().FullName}' to '{nonNullTarget.FullName}'.");
        }
    }

    /// <summary>
    /// Builds e =&gt; array.Contains(e.Prop), which EF Core translates into a database membership
    /// test over the chunk's values. For a nullable property such as int?, the body becomes
    /// e.Prop.HasValue &amp;&amp; array.Contains(e.Prop.Value), so rows with a null value never
    /// match.
    /// </summary>
    private static IQueryable ApplyContains(IQueryable source, Type elementType, IProperty prop, List<object> values)
    {
        // CLR member backing the property
        var member = (prop.PropertyInfo as MemberInfo) ?? prop.FieldInfo ??
            throw new NotSupportedException($"Shadow property '{elementType.Name}.{prop.Name}' not supported in queries.");

        // Build: e => e.Prop
        var e = Expression.Parameter(elementType, "e");

        Expression propExpr = member switch
        {
            PropertyInfo pi => Expression.Property(e, pi),
            FieldInfo fi => Expression.Field(e, fi),
            _ => throw new NotSupportedException()
        };

        // The array element type is the non-nullable form of the member's type, so Contains is
        // typed over int rather than int? for an int? member.
        var propValueType = propExpr.Type;
        var propUnderlying = Nullable.GetUnderlyingType(propValueType) ?? propValueType;

        // Convert values -> array of propUnderlying
        var arr = Array.CreateInstance(propUnderlying, values.Count);
        // Each chunk value is converted individually; one unconvertible value throws and aborts
        // the whole query.
        for (int i = 0; i < values.Count; i++)
        {
            var converted = ConvertToTypeOrThrow(values[i], propUnderlying);
            arr.SetValue(converted, i);
        }

        // Use Enumerable.Contains(array, valueExpr)
        // If prop is nullable type (e.g., int?), add HasValue/Value handling to call Contains on the non-null part.
        Expression containsBody;

        if (Nullable.GetUnderlyingType(propValueType) != null)
        {
            var hasValue = Expression.Property(propExpr, "HasValue");
            var valueExpr = Expression.Property(propExpr, "Value");

            var containsCall = Expression.Call(
                typeof(Enumerable), "Contains",
                new[] { propUnderlying },
                Expression.Constant(arr),
                valueExpr);

            containsBody = Expression.AndAlso(hasValue, containsCall);
        }
        else
        {
            containsBody = Expression.Call(
                typeof(Enumerable), "Contains",
                new[] { propUnderlying },
                Expression.Constant(arr),
                propValueType == propUnderlying ? propExpr : Expression.Convert(propExpr, propUnderlying));
        }

        // The non-generic Lambda overload infers Func<elementType,bool> from the parameter and the
        // bool body, matching what the closed Where expects.
        var predLambda = Expression.Lambda(containsBody, e);

        // Call Queryable.Where(source, predLambda)
        var where = QueryableWhere.MakeGenericMethod(elementType);
        // Invoked through reflection because the element type is only known at run time.
        return (IQueryable)where.Invoke(null, new object?[] { source, predLambda })!;
    }

    /// <summary>
    /// Runs the closed generic ToListAsync on the untyped query, awaits it as a plain Task, then
    /// reads Result by reflection; the task has already completed, so reading Result does not
    /// block.
    /// </summary>
    private static async Task<List<object>> ToObjectListAsync(IQueryable query, Type elementType, CancellationToken ct)
    {
        var method = ToListAsyncMethod.MakeGenericMethod(elementType);
        var task = (Task)method.Invoke(null, new object?[] { query, ct })!;
        await task.ConfigureAwait(false);

        // Task<List<T>> => Result
        var resultProp = task.GetType().GetProperty("Result")!;
        var list = (IEnumerable)resultProp.GetValue(task)!;
        return list.Cast<object>().ToList();
    }

    /// <summary>
    /// Yields consecutive copies of at most size items. For example, five items with size 2 give
    /// slices of 2, 2 and 1, and an empty list yields none.
    /// </summary>
    private static IEnumerable<List<object>> Chunk(List<object> items, int size)
    {
        for (int i = 0; i < items.Count; i += size)
            yield return items.GetRange(i, Math.Min(size, items.Count - i));
    }
}
