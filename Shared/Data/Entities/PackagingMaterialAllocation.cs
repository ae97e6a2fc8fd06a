/*
 * Packaging material allocation row that refers to a document by id.
 */
namespace Shared.Data.Entities;

public class PackagingMaterialAllocation : BaseDbEntity
{
    public Guid? DocumentId { get; set; }
}
