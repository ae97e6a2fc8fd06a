/*
 * Customer service over ICustomerRepository. Lookups by code or VAT number and the filtered list
 * pass straight through. The filtered page wraps the repository's page with a count over the same
 * search and filter. Writes and the untyped reads come from DBBaseEntityService, which raises the
 * entity events.
 */
using Shared.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBCustomerService : DBBaseEntityService<Customer>, ICustomerService
{
    /// <summary>
    /// Kept beside the base class's repository field because that field is typed as the generic
    /// interface and lacks the customer-specific members.
    /// </summary>
    private readonly ICustomerRepository _customerRepository;

    public DBCustomerService(AppDbContext dbContext, ICustomerRepository customerRepository, IEntityEventStore entityEventStore)
        : base(dbContext, customerRepository, entityEventStore)
    {
        _customerRepository = customerRepository;
    }

    public async Task<Customer?> FindByCodeAsync(string code, string[]? includes = null)
    {
        return await _customerRepository.FindByCodeAsync(code, includes);
    }

    public async Task<Customer?> FindByVatNumberAsync(string vatNumber, string[]? includes = null)
    {
        return await _customerRepository.FindByVatNumberAsync(vatNumber, includes);
    }

    public async Task<List<Customer>> GetAllAsync(CustomerFilter? filter = null, string[]? includes = null, bool includeDeleted = false)
    {
        return await _customerRepository.GetAllAsync(filter, includes, includeDeleted);
    }

    public async Task<PaginatedResult<Customer>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CustomerFilter? filter = null, string[]? includes = null)
    {
        var items = await _customerRepository.GetPaginatedAsync(pageNumber, pageSize, search, filter, includes);
        // The count runs after the items with the same search and filter, so TotalCount is the
        // total over all pages rather than the size of this one.
        return Page(items, await _customerRepository.GetCountAsync(search, filter), pageNumber, pageSize);
    }
}
