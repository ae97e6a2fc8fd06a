using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ICountryRepository : IBaseEntityRepository<Country>
{
    /// <summary>
    /// Looks up one Country by its two-letter iso2 code.
    /// </summary>
    Task<Country?> FindByIso2Async(string iso2, string[]? includes = null);
}
