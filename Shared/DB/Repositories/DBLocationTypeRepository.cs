/*
 * Reads LocationType entities with no extra queries. It overrides SearchFields as sealed and sets
 * free-text search to match on Id and Name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBLocationTypeRepository : DBBaseEntityRepository<LocationType>, ILocationTypeRepository
    {
        protected sealed override Expression<Func<LocationType, object>>[] SearchFields { get; init; }

        public DBLocationTypeRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [c => c.Id, c => c.Name];
        }
    }
}
