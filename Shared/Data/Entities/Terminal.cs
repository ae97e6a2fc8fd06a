/*
 * Terminal with a code, a name and a terminal type.
 */
namespace Shared.Data.Entities;

public class Terminal : BaseDbEntity
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public Guid? TerminalTypeId { get; set; }
    public TerminalType? TerminalType { get; set; }
}
