/*
 * Terminal screen row with a name beyond the base members.
 */
namespace Shared.Data.Entities;

public class TerminalScreen : BaseDbEntity
{
    public string? Name { get; set; }
}
