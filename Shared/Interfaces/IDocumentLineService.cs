/*
 * Contract for reading a document's lines and for adding or updating one line; either write may
 * return null.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentLineService
{
    Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null);
    Task<DocumentLine?> AddAsync(DocumentLine documentLine);
    Task<DocumentLine?> UpdateAsync(DocumentLine documentLine);
}
