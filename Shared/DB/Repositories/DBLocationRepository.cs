/*
 * Reads Location entities through the shared base repository. The constructor declares Name as the
 * only search field and orders results by Name ascending by default. The overridden ApplyFilters
 * narrows a query with each criterion of a LocationFilter that is set. All criteria are joined
 * with AND, and any criterion left null is skipped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBLocationRepository : DBBaseEntityRepository<Location, LocationFilter>, ILocationRepository
    {
        public DBLocationRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [c => c.Name];

            DefaultOrder =
            [
                new OrderCriterion<Location>(l => l.Name, SortDirection.Asc)
            ];
        }

        protected override IQueryable<Location> ApplyFilters(IQueryable<Location> query, LocationFilter filter)
        {
            // A null filter becomes an empty one, so every check below is skipped and the query
            // comes back unchanged.
            filter = filter ?? new LocationFilter();

            // "?.Count > 0" is false both for a null list and an empty one, so an empty Ids list
            // adds no restriction instead of matching nothing. Rows with a null Id are always
            // dropped here.
            if (filter.Ids?.Count > 0)
                query = query.Where(p => p.Id != null && filter.Ids.Contains(p.Id.Value));

            if (filter.ParentId != null)
                query = query.Where(p => p.ParentId == filter.ParentId);

            if (filter.TypeId != null)
                query = query.Where(p => p.TypeId == filter.TypeId);

            // This check and the HasStock check read flags on the location's Type through the
            // navigation, not on the location's own columns.
            if (filter.ProducesEggs != null)
                query = query.Where(p => p.Type!.ProducesEggs == filter.ProducesEggs);

            if (filter.HasStock != null)
                query = query.Where(p => p.Type!.HasStock == filter.HasStock);

            if (filter.CanReceiveEggs != null)
                query = query.Where(p => p.CanReceiveEggs == filter.CanReceiveEggs);

            if (filter.CanStoreFinishedProducts != null)
                query = query.Where(p => p.CanStoreFinishedProducts == filter.CanStoreFinishedProducts);

            if (filter.CanSupplyProductionComponents != null)
                query = query.Where(p => p.CanSupplyProductionComponents == filter.CanSupplyProductionComponents);

            // True keeps the root locations, false the children.
            if (filter.IsRoot != null)
                query = query.Where(p => (p.ParentId == null) == filter.IsRoot);

            if (filter.Active != null)
                query = query.Where(p => p.Active == filter.Active);

            if (filter.IsVirtual != null)
                query = query.Where(p => p.IsVirtual == filter.IsVirtual);

            // Exclusion is applied after the Ids filter, so an id in both lists is removed. For
            // example, Ids {A, B} with ExcludedIds {B} leaves only A.
            if (filter.ExcludedIds?.Count > 0)
                query = query.Where(p => p.Id != null && !filter.ExcludedIds.Contains(p.Id.Value));

            return query;
        }
    }
}
