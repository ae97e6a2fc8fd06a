/*
 * Reads ProductSupplier link rows by one side of the link, either by supplier or by product,
 * without change tracking. Both lookups apply the caller's optional navigation includes first and
 * then filter on the id. An empty search-field array is supplied for the base repository.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBProductSupplierRepository : DBBaseEntityRepository<ProductSupplier>, IProductSupplierRepository
{
    protected sealed override Expression<Func<ProductSupplier, object>>[] SearchFields { get; init; }
    
    public DBProductSupplierRepository(AppDbContext dbContext) : base(dbContext)
    {
        SearchFields = Array.Empty<Expression<Func<ProductSupplier, object>>>();
    }

    public async Task<List<ProductSupplier>> GetAllOfSupplierAsync(Guid supplierId, string[]? includes = null)
    {
        // AsNoTracking detaches the returned rows from the context, so edits made to them are not
        // saved by a later SaveChanges unless they are attached again.
        IQueryable<ProductSupplier> query = _dbSet.AsNoTracking();

        if (includes != null)
            query = ApplyIncludes(query, includes);

        return await query.Where(d => d.SupplierId == supplierId).ToListAsync();
    }
    
    public async Task<List<ProductSupplier>> GetAllOfProductAsync(Guid productId, string[]? includes = null)
    {
        IQueryable<ProductSupplier> query = _dbSet.AsNoTracking();

        if (includes != null)
            query = ApplyIncludes(query, includes);

        // A product with no suppliers yields an empty list, not null.
        return await query.Where(d => d.ProductId == productId).ToListAsync();
    }

}
