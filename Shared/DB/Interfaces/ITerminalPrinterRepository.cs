using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Repository for printers attached to a terminal; Code breaks ties when SortOrder values are
/// equal.
/// </summary>
public interface ITerminalPrinterRepository : IBaseEntityRepository<TerminalPrinter>
{
    /// <summary>
    /// Returns every printer associated with the given terminal, ordered by
    /// <see cref="TerminalPrinter.SortOrder"/> then <see cref="TerminalPrinter.Code"/>.
    /// </summary>
    Task<List<TerminalPrinter>> GetByTerminalIdAsync(Guid terminalId, string[]? includes = null);
}
