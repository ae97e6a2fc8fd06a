/*
 * Plain repository for StockTrackingType with only inherited behaviour; it assigns the
 * SearchFields property declared by the base class rather than overriding it.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories;

public class DBStockTrackingTypeRepository : DBBaseEntityRepository<StockTrackingType>, IStockTrackingTypeRepository
{
    public DBStockTrackingTypeRepository(AppDbContext dbContext) : base(dbContext)
    {
        // No search fields defined for reference tables
        SearchFields = Array.Empty<Expression<Func<StockTrackingType, object>>>();
    }
}
