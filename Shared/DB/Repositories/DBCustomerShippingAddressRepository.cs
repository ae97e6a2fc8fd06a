/*
 * Repository for CustomerAddress entities that adds a lookup of every address belonging to one
 * customer, with no search fields configured.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class DBCustomerShippingAddressRepository
    : DBBaseEntityRepository<CustomerAddress>,
        ICustomerShippingAddressRepository
{
    public DBCustomerShippingAddressRepository(AppDbContext dbContext)
        : base(dbContext)
    {
        SearchFields = [];
    }

    public async Task<List<CustomerAddress>> GetByCustomerIdAsync(
        Guid customerId,
        string[]? includes = null
    )
    {
        // Results are read without change tracking, and includes are applied only when the array
        // is non-null, before the CustomerId filter.
        var query = _dbSet.AsNoTracking();

        if (includes is not null)
        {
            query = ApplyIncludes(query, includes);
        }

        return await query.Where(d => d.CustomerId == customerId).ToListAsync();
    }
}
