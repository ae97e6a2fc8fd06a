/*
 * Pairs a document type with a status and says whether editing is allowed.
 */
namespace Shared.Data.Entities;

public class DocumentTypeDocumentStatusMapping : BaseDbEntity
{
    public Guid? DocumentTypeId { get; set; }
    public Guid? DocumentStatusId { get; set; }
    public bool AllowEdit { get; set; }
}
