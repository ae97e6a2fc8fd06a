/*
 * Contract for customers: lookups by id, code or VAT number, filtered and paged lists, stepping
 * through an ordered list, and single or bulk saves. Reads take optional includes naming related
 * data to load, and includeDeleted asks for deleted rows as well.
 */
using Shared.Common;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.Interfaces;

public interface ICustomerService
{
    Task<Customer?> FindByIdAsync(Guid id, string[]? includes = null);
    Task<Customer?> FindByCodeAsync(string code, string[]? includes = null);
    Task<Customer?> FindByVatNumberAsync(string vatNumber, string[]? includes = null);
    Task<List<Customer>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<List<Customer>> GetAllAsync(CustomerFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<PaginatedResult<Customer>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CustomerFilter? filter = null, string[]? includes = null);
    /// <summary>
    /// Pages in the order the criteria give, so sorting by code descending over C1 to C3 with a
    /// page size of 2 gives C3 and C2.
    /// </summary>
    Task<PaginatedResult<Customer>> GetPaginated2Async(int pageNumber, int pageSize, string? search = null, List<OrderCriterion<Customer>>? orderCriteria = null, string[]? includes = null);
    Task<Customer?> GetFirstAsync(List<OrderCriterion<Customer>>? orderCriteria = null, string[]? includes = null);
    Task<Customer?> GetLastAsync(List<OrderCriterion<Customer>>? orderCriteria = null, string[]? includes = null);
    /// <summary>
    /// The neighbour of currentId in the order the criteria give: sorted by code descending, the
    /// customer after C2 is C1.
    /// </summary>
    Task<Customer?> GetNextAsync(Guid currentId, List<OrderCriterion<Customer>>? orderCriteria = null, string[]? includes = null);
    Task<Customer?> GetPreviousAsync(Guid currentId, List<OrderCriterion<Customer>>? orderCriteria = null, string[]? includes = null);
    Task<Customer> AddAsync(Customer customer);
    Task<Customer> UpdateAsync(Customer customer);
    Task<Customer> SaveAsync(Customer customer);
    /// <summary>
    /// True when the customer was deleted; it can no longer be found by its code afterwards.
    /// </summary>
    Task<bool> DeleteAsync(Customer customer);
    /// <summary>
    /// Returns how many customers were created and how many were updated, in that order: one stored
    /// customer and two new ones give (2, 1).
    /// </summary>
    Task<(int createdCount, int updatedCount)> SaveManyAsync(List<Customer> customers);
}
