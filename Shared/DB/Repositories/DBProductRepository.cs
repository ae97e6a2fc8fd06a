using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

/// <summary>
/// Repository for products, searchable by name and ordered by name by default.
/// </summary>
public class DBProductRepository : DBBaseEntityRepository<Product, ProductFilter>, IProductRepository
{
    public DBProductRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = [p => p.Name];

        DefaultOrder =
        [
            new OrderCriterion<Product>(p => p.Name, SortDirection.Asc)
        ];
    }

    /// <summary>
    /// Each set filter is another Where; an empty type list is skipped.
    /// </summary>
    protected override IQueryable<Product> ApplyFilters(IQueryable<Product> query, ProductFilter filter)
    {
        if (filter.ActivityStatusId != null)
            query = query.Where(p => p.ActivityStatusId == filter.ActivityStatusId);

        if (filter.ProductTypeIds?.Count > 0)
            query = query.Where(p => p.ProductTypeId != null && filter.ProductTypeIds.Contains(p.ProductTypeId.Value));

        if (filter.EggProductionSystemId != null)
            query = query.Where(p => p.EggProductionSystemId == filter.EggProductionSystemId);

        if (filter.EggGradeId != null)
            query = query.Where(p => p.EggGradeId == filter.EggGradeId);

        return query;
    }

    public async Task<Product?> FindRawEggProductWithDefectAsync(Guid eggProductionSystemId, Guid eggDefectId, string[]? includes = null)
    {
        var product = await _dbSet.AsNoTracking()
            .Where(p => p.ProductTypeId == ProductType.RawEggId && p.EggProductionSystemId == eggProductionSystemId && p.EggDefectId == eggDefectId)
            .FirstOrDefaultAsync();

        // Loaded through FindByIdAsync so that the includes go through the graph loader.
        return product == null ? null : await FindByIdAsync(product.Id!.Value, includes);
    }
}
