/*
 * Repository for Country rows that lets text search match on the ISO2 code or the name, sorts by
 * name by default, and adds an untracked lookup of one country by its ISO2 code.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    /// <summary>
    /// This is for Country entities.
    /// </summary>
    public class DBCountryRepository : DBBaseEntityRepository<Country>, ICountryRepository
    {
        public DBCountryRepository(AppDbContext dbContext) : base(dbContext)
        {
            // A search term is tested against both the two-letter code and the name.
            SearchFields =
            [
                c => c.Iso2,
                c => c.Name,
            ];

            DefaultOrder =
            [
                new OrderCriterion<Country>(c => c.Name, SortDirection.Asc),
            ];
        }

        /// <summary>
        /// Uses plain equality, so "de" and "DE" match the same row only if the database collation
        /// ignores case; it returns the first match, or null if none.
        /// </summary>
        public async Task<Country?> FindByIso2Async(string iso2, string[]? includes = null)
        {
            IQueryable<Country> query = _dbSet.AsNoTracking();

            query = query.Where(entity => entity.Iso2 == iso2);

            if (includes != null)
                query = ApplyIncludes(query, includes);

            return await query.FirstOrDefaultAsync();
        }
    }
}
