/*
 * Location service whose behavior is all inherited from the base service, over the location
 * repository passed through its primary constructor.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBLocationService(AppDbContext dbContext, ILocationRepository repository, IEntityEventStore entityEventStore)
    : DBBaseEntityService<Location>(dbContext, repository, entityEventStore), ILocationService
{
}
