namespace Shared.Data.Entities;

/// <summary>
/// A terminal's hold on editing a document until ExpiresAt; kept in memory, not in a table.
/// </summary>
public class DocumentLease
{
    public Guid DocumentId { get; set; }
    public Guid TerminalId { get; set; }
    public DateTime AcquiredAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}
