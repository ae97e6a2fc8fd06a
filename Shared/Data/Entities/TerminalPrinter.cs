/*
 * Printer of a terminal with a code, a name and a sort order.
 */
namespace Shared.Data.Entities;

public class TerminalPrinter : BaseDbEntity
{
    public Guid? TerminalId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public int SortOrder { get; set; }
}
