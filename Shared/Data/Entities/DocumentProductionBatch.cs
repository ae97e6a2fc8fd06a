/*
 * Row that refers to a document by its id and nothing else.
 */
namespace Shared.Data.Entities;

public class DocumentProductionBatch : BaseDbEntity
{
    public Guid? DocumentId { get; set; }
}
