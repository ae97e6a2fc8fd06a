using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ITradeLotService
{
    /// <summary>
    /// Finds a trade lot by code, or null when no lot has it.
    /// </summary>
    Task<TradeLot?> FindByCodeAsync(string code, string[]? includes = null);
    Task<TradeLot> SaveAsync(TradeLot tradeLot);
}
