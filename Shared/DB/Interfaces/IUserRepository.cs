using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// User repository; username and PIN lookups are case-sensitive, and PinCodeExistsAsync checks PIN
/// uniqueness before a save.
/// </summary>
public interface IUserRepository : IBaseEntityRepository<User>
{
    /// <summary>
    /// Looks up a single User by exact (case-sensitive) username match.
    /// Returns <c>null</c> when no row matches. Does not track the entity.
    /// </summary>
    Task<User?> FindByUsernameAsync(string username, string[]? includes = null);

    /// <summary>
    /// Looks up a single User by exact (case-sensitive) PIN match.
    /// Returns <c>null</c> when no row matches. Does not track the entity.
    /// </summary>
    Task<User?> FindByPinCodeAsync(string pinCode, string[]? includes = null);

    /// <summary>
    /// Returns <c>true</c> when another active User already holds <paramref name="pinCode"/>.
    /// Pass <paramref name="userId"/> to exclude a specific row (typically the one being updated).
    /// </summary>
    Task<bool> PinCodeExistsAsync(string pinCode, Guid? userId);
}
