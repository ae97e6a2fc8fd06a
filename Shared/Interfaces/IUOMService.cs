using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IUOMService
{
    /// <summary>
    /// Finds a UOM by id, or null when none has it.
    /// </summary>
    Task<UOM?> FindByIdAsync(Guid id, string[]? includes = null);
}
