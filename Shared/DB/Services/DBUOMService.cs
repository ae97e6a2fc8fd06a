/*
 * UOM service with no members of its own; all behavior is inherited from the base service over the
 * UOM repository.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBUOMService(AppDbContext dbContext, IUOMRepository repository, IEntityEventStore entityEventStore)
    : DBBaseEntityService<UOM>(dbContext, repository, entityEventStore), IUOMService
{
}
