/*
 * Declares document line storage, adding a read of one document's lines.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentLineRepository : IBaseEntityRepository<DocumentLine>
{
    Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null);
}
