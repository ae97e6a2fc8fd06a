/*
 * Repository for UOM entities that searches by name and sorts by name ascending by default.
 * ApplyFilters narrows a query with a UomFilter by active flag, UOM type and a list of ids to
 * leave out. Each criterion is applied only when it is set, so an empty filter returns the query
 * unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Extensions;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBUOMRepository : DBBaseEntityRepository<UOM, UomFilter>, IUOMRepository
    {
        public DBUOMRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [
                c => c.Name
            ];

            DefaultOrder =
            [
                new(c => c.Name, SortDirection.Asc)
            ];
        }

        protected override IQueryable<UOM> ApplyFilters(IQueryable<UOM> query, UomFilter filter)
        {            
            if (filter.Active is not null)
            {
                query = query.Where(p => p.Active == filter.Active);
            }
            if (filter.UomType is not null)
            {
                query = query.Where(p => p.UomType == filter.UomType);
            }
            // An empty list is skipped like null, so no exclusion condition is added to the query.
            if (filter.ExcludedIds is not null && filter.ExcludedIds.Any())
            {
                query = query.Where(p => !filter.ExcludedIds.Contains(p.Id!.Value));
            }
            return query;
        }
    }
}
