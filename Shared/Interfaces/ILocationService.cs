/*
 * Contract for finding one location by its id, or null.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ILocationService
{
    Task<Location?> FindByIdAsync(Guid id, string[]? includes = null);
}
