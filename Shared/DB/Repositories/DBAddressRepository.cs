/*
 * Entity Framework repository for Address rows that takes all its behaviour from the base
 * repository and sets no fields for text search.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBAddressRepository : DBBaseEntityRepository<Address>, IAddressRepository
    {
        public DBAddressRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }
    }
}
