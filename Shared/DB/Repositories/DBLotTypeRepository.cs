/*
 * Reads LotType entities with no extra queries. It overrides SearchFields as sealed and sets it to
 * an empty array, so no fields are declared for search.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBLotTypeRepository : DBBaseEntityRepository<LotType>, ILotTypeRepository
    {
        protected sealed override Expression<Func<LotType, object>>[] SearchFields { get; init; }

        public DBLotTypeRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }
    }
}
