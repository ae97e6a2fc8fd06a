/*
 * Lists the laying houses of one supplier, read without change tracking, with optional eager
 * loading of navigations the caller names.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBSupplierLayingHouseRepository : DBBaseEntityRepository<SupplierLayingHouse>, ISupplierLayingHouseRepository
{
    public DBSupplierLayingHouseRepository(AppDbContext dbContext) : base(dbContext)
    {
        // No search fields defined for this entity
        SearchFields = Array.Empty<Expression<Func<SupplierLayingHouse, object>>>();
    }

    public async Task<List<SupplierLayingHouse>> GetBySupplierIdAsync(Guid supplierId, string[]? includes = null)
    {
        IQueryable<SupplierLayingHouse> query = _dbSet.AsNoTracking();
        // Includes are added before the SupplierId filter; the order does not change the result,
        // and a supplier with none yields an empty list.
        if (includes != null)
            query = ApplyIncludes(query, includes);
        
        return await query.Where(d => d.SupplierId == supplierId).ToListAsync();
    }
}
