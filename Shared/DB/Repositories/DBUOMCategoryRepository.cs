/*
 * Repository for UOM categories that takes all data access from the shared base and only sets id
 * and name as free-text search fields.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBUOMCategoryRepository(AppDbContext dbContext) : DBBaseEntityRepository<UOMCategory>(dbContext), IUOMCategoryRepository
    {
        protected sealed override System.Linq.Expressions.Expression<Func<UOMCategory, object>>[] SearchFields { get; init; } = [
            c => c.Id,
            c => c.Name
        ];
    }
}
