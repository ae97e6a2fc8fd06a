/*
 * Puts one terminal screen into a terminal template, by ids.
 */
namespace Shared.Data.Entities;

public class TerminalTemplateScreen : BaseDbEntity
{
    public Guid? TerminalTemplateId { get; set; }
    public Guid? TerminalScreenId { get; set; }
    public TerminalScreen? TerminalScreen { get; set; }
}
