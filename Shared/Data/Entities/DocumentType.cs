/*
 * Document type row, identified by a code and carrying a name.
 */
namespace Shared.Data.Entities;

public class DocumentType : BaseDbEntity
{
    public string? Code { get; set; }
    public string? Name { get; set; }
}
