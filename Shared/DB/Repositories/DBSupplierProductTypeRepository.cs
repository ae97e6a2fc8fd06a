/*
 * Lists the product type links of one supplier, read without change tracking, with optional eager
 * loading of navigations the caller names.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBSupplierProductTypeRepository : DBBaseEntityRepository<SupplierProductType>, ISupplierProductTypeRepository
{
    public DBSupplierProductTypeRepository(AppDbContext dbContext) : base(dbContext)
    {
        // No search fields defined for this entity
        SearchFields = Array.Empty<Expression<Func<SupplierProductType, object>>>();
    }

    public async Task<List<SupplierProductType>> GetBySupplierIdAsync(Guid supplierId, string[]? includes = null)
    {
        IQueryable<SupplierProductType> query = _dbSet.AsNoTracking();
        // Includes are added before the SupplierId filter; the order does not change the result,
        // and a supplier with no links yields an empty list.
        if (includes != null)
            query = ApplyIncludes(query, includes);
        
        return await query.Where(d => d.SupplierId == supplierId).ToListAsync();
    }
}
