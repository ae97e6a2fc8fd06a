/*
 * Lists the units of measure of one product, read without change tracking; it sets no search
 * fields and keeps all other base repository behaviour.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Shared.DB.Repositories;

public class DBProductUomRepository : DBBaseEntityRepository<ProductUom>, IProductUomRepository
{
    public DBProductUomRepository(AppDbContext dbContext) : base(dbContext) { }

    public async Task<List<ProductUom>> GetByProductIdAsync(Guid productId, string[]? includes = null)
    {
        IQueryable<ProductUom> query = _dbSet.AsNoTracking();

        // A null includes array skips eager loading; the product filter is applied either way, and
        // no match gives an empty list.
        if (includes != null)
        {
            query = ApplyIncludes(query, includes);
        }
        return await query.Where(d => d.ProductId == productId).ToListAsync();
    }
}
