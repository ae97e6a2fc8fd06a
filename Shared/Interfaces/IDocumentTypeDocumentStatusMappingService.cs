/*
 * Contract for reading the mappings between document types and document statuses: one by id, all
 * of them, those of one document type, or those updated since a given time. Reads that take
 * includeDeleted can return deleted mappings as well.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentTypeDocumentStatusMappingService
{
    Task<DocumentTypeDocumentStatusMapping?> FindByIdAsync(Guid id, string[]? includes = null);
    Task<List<DocumentTypeDocumentStatusMapping>> GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null);
    Task<List<DocumentTypeDocumentStatusMapping>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
}
