using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Terminal repository with lookups by business-assigned code and by the Code of the terminal's
/// TerminalType.
/// </summary>
public interface ITerminalRepository : IBaseEntityRepository<Terminal>
{
    /// <summary>
    /// Looks up a single Terminal by its business-assigned code (e.g. "TRM0000001").
    /// </summary>
    Task<Terminal?> FindByCodeAsync(string code, string[]? includes = null);

    /// <summary>
    /// Returns every Terminal whose TerminalType matches the given Code (e.g. "PackRegistration").
    /// </summary>
    Task<List<Terminal>> GetByTerminalTypeCodeAsync(string terminalTypeCode, string[]? includes = null);
}
