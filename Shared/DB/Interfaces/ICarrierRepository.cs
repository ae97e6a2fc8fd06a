/*
 * Declares carrier storage: the generic operations plus CarrierFilter listing and paging, and
 * lookups by code or VAT number whose nullable result covers no match.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface ICarrierRepository : IBaseEntityRepository<Carrier>
{
    Task<List<Carrier>> GetAllAsync(CarrierFilter? filter = null, string[]? includes = null, bool includeDeleted = false);
    Task<List<Carrier>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, CarrierFilter? filter = null, string[]? includes = null);
    Task<Carrier?> FindByCodeAsync(string code, string[]? includes = null);
    Task<Carrier?> FindByVatNumberAsync(string vatNumber, string[]? includes = null);
}
