using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Trade lot repository; codes can repeat across soft-deleted rows, so the code lookup sees only
/// live rows.
/// </summary>
public interface ITradeLotRepository : IBaseEntityRepository<TradeLot>
{
    /// <summary>
    /// Looks up a single TradeLot by its operator-assigned code (unique only among
    /// non-deleted rows). Soft-deleted rows remain findable in storage but are
    /// invisible to this lookup via the repository's global soft-delete filter.
    /// </summary>
    Task<TradeLot?> FindByCodeAsync(string code, string[]? includes = null);
}
