/*
 * Adds customer filtering and a filtered count to DBCustomerRepository. GetCountAsync starts from
 * an untracked query, runs the search only when it has non-whitespace text, then applies the
 * filter and counts.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Repositories
{
    public partial class DBCustomerRepository
    {
        private IQueryable<Customer> ApplyFilters(IQueryable<Customer> query, CustomerFilter? filter)
        {
            if (filter != null)
            {
                // An unset Active keeps active and inactive customers alike; a null filter returns
                // the query unchanged.
                if (filter.Active.HasValue)
                    query = query.Where(p => p.Active == filter.Active);
            }

            return query;
        }

        /// <summary>
        /// Counts what GetPaginatedAsync pages through with the same search and filter.
        /// </summary>
        public async Task<int> GetCountAsync(string? search, CustomerFilter? filter)
        {
            IQueryable<Customer> query = _dbSet.AsNoTracking();

            if (!string.IsNullOrWhiteSpace(search))
                query = ApplySearch(query, search);

            return await ApplyFilters(query, filter).CountAsync();
        }
    }
}
