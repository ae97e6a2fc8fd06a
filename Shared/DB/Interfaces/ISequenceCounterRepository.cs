using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for sequence counters, looked up by a key hash that the caller must build from the
/// same canonical scope-codes bytes.
/// </summary>
public interface ISequenceCounterRepository : IBaseEntityRepository<SequenceCounter>
{
    /// <summary>
    /// Looks up the counter for a structured scope by its independent
    /// codes-only key hash (see <see cref="SequenceCounter.ScopeKeyHash"/>). The
    /// caller computes the hash from the canonical scope-codes bytes. Does
    /// not track.
    /// </summary>
    Task<SequenceCounter?> FindByScopeKeyHashAsync(
        byte[] keyHash,
        string[]? includes = null);
}
