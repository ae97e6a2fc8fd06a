/*
 * Lot-type service with no members of its own; everything comes from the base service over the
 * lot-type repository.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLotTypeService(AppDbContext dbContext, ILotTypeRepository repository, IEntityEventStore entityEventStore)
    : DBBaseEntityService<LotType>(dbContext, repository, entityEventStore), ILotTypeService
{
}
