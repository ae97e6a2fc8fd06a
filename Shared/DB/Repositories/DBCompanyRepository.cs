/*
 * Repository for Company rows that relies on the base repository and leaves text search with no
 * fields to match.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBCompanyRepository : DBBaseEntityRepository<Company>, ICompanyRepository
    {
        /// <summary>
        /// Sealed and init-only, so the empty list set in the constructor cannot be changed later
        /// or overridden.
        /// </summary>
        protected sealed override System.Linq.Expressions.Expression<System.Func<Company, object>>[] SearchFields { get; init; }

        public DBCompanyRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [];
        }
    }
}
