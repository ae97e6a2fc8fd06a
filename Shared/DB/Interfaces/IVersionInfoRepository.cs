using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Store for VersionInfo with only the generic base operations.
/// </summary>
public interface IVersionInfoRepository : IBaseEntityRepository<VersionInfo>
{
}
