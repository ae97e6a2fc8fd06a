/*
 * Supplier repository with text search over identity and address fields, Name ascending as its
 * default order, a lookup by code, and SupplierFilter handling. ApplyFilters narrows the query
 * once for each filter value that is set and combines them with AND. Unset values leave the query
 * unchanged.
 */
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBSupplierRepository : DBBaseEntityRepository<Supplier, SupplierFilter>, ISupplierRepository
{

    public DBSupplierRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = new Expression<Func<Supplier, object>>[]
        {
            c => c.VatNumber,
            c => c.Name,
            c => c.Address,
            c => c.City,
            c => c.PostalCode
        };

        DefaultOrder = new List<OrderCriterion<Supplier>>
        {
            new OrderCriterion<Supplier>(s => s.Name, SortDirection.Asc)
        };
    }

    /// <summary>
    /// A null filter, or one with every value unset, returns the query as given. Example:
    /// Active=true plus ProductTypeIds=[A,B] keeps only active suppliers linked to A or to B.
    /// </summary>
    protected override IQueryable<Supplier> ApplyFilters(IQueryable<Supplier> query, SupplierFilter? filter)
    {
        if (filter != null)
        {
            if (filter.Active.HasValue)
            {
                query = query.Where(p => p.Active == filter.Active);
            }

            if (filter.SuppliesEggs.HasValue)
            {
                // True keeps suppliers with at least one linked product type whose Code is the egg
                // code; false keeps all others, including suppliers with no product types at all.
                // Links whose ProductType is null never count.
                if (filter.SuppliesEggs.Value)
                {
                    query = query.Where(p => p.SupplierProductTypes.Any(spt => spt.ProductType != null && spt.ProductType.Code == "rawegg"));
                }
                else
                {
                    query = query.Where(p => !p.SupplierProductTypes.Any(spt => spt.ProductType != null && spt.ProductType.Code == "rawegg"));
                }
            }

            // An empty id list is ignored just like null, rather than matching no supplier.
            if (filter.ProductTypeIds != null && filter.ProductTypeIds.Any())
            {
                query = query.Where(p => p.SupplierProductTypes.Any(spt => spt.ProductTypeId != null && filter.ProductTypeIds.Contains(spt.ProductTypeId.Value)));
            }

            if (filter.HasLayingHouses.HasValue)
            {
                if (filter.HasLayingHouses.Value)
                {
                    query = query.Where(p => p.SupplierLayingHouses.Any());
                }
                else
                {
                    query = query.Where(p => !p.SupplierLayingHouses.Any());
                }
            }
        }

        return query;
    }

    public async Task<Supplier?> FindByCodeAsync(string code, string[]? includes = null)
    {
        IQueryable<Supplier> query = _dbSet.AsNoTracking();

        // Exact Code match without tracking; null when no supplier has the code.
        query = query.Where(entity => entity.Code == code);

        if (includes != null)
        {
            query = ApplyIncludes(query, includes);
        }

        return await query.FirstOrDefaultAsync();
    }
}
