/*
 * Declares document production batch storage, adding a read of one document's batches.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentProductionBatchRepository : IBaseEntityRepository<DocumentProductionBatch>
{
    Task<List<DocumentProductionBatch>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null);
}
