/*
 * Declares customer storage: the generic operations plus CustomerFilter listing, paging and
 * counting, and nullable lookups by code or VAT number.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ICustomerRepository : IBaseEntityRepository<Customer>
{
    Task<List<Customer>> GetAllAsync(CustomerFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<Customer>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CustomerFilter? filter = null, string[]? includes = null);
    /// <summary>
    /// Both arguments are required, so a one-argument call binds to the base GetCountAsync without
    /// a filter.
    /// </summary>
    Task<int> GetCountAsync(string? search, CustomerFilter? filter);
    Task<Customer?> FindByCodeAsync(string code, string[]? includes = null);
    Task<Customer?> FindByVatNumberAsync(string vatNumber, string[]? includes = null);
}
