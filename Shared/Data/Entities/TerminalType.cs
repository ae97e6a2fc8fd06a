/*
 * Terminal type row with a code and a name beyond the base.
 */
namespace Shared.Data.Entities;

public class TerminalType : BaseDbEntity
{
    public string? Code { get; set; }
    public string? Name { get; set; }
}
