using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Store for Company with only the generic base operations.
/// </summary>
public interface ICompanyRepository : IBaseEntityRepository<Company>
{
}
