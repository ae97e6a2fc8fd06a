/*
 * Product service built on the shared base service, adding a filtered list and a lookup of one
 * product by egg production system and egg defect, both passed straight to the product repository
 * through the captured constructor parameter.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBProductService(AppDbContext dbContext, IProductRepository repository, IEntityEventStore entityEventStore)
    : DBBaseEntityService<Product>(dbContext, repository, entityEventStore), IProductService
{
    public async Task<List<Product>> GetAllAsync(ProductFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await repository.GetAllAsync(filter, includes, includeDeleted);
    }

    public async Task<Product?> FindRawEggProductWithDefectAsync(Guid eggProductionSystemId, Guid eggDefectId, string[]? includes = null)
    {
        return await repository.FindRawEggProductWithDefectAsync(eggProductionSystemId, eggDefectId, includes);
    }
}
