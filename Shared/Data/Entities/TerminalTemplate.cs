/*
 * Named terminal template with the screen links it is made of.
 */
namespace Shared.Data.Entities;

public class TerminalTemplate : BaseDbEntity
{
    public string? Name { get; set; }
    public List<TerminalTemplateScreen>? TerminalTemplateScreens { get; set; }
}
