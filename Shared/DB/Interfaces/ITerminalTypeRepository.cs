/*
 * Declares TerminalType storage with only the generic entity operations.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ITerminalTypeRepository : IBaseEntityRepository<TerminalType>
{
}
