/*
 * Declares document storage with DocumentFilter overloads, plus a filtered list that also takes a
 * text search and a filtered count with a deleted-rows switch.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;

namespace Shared.DB.Interfaces;

public interface IDocumentRepository : IBaseEntityRepository<Document, DocumentFilter>
{
    Task<List<Document>> GetAllAsync(string? search, DocumentFilter? filter, string[]? includes = null, bool includeDeleted = false);
    Task<int> GetCountAsync(DocumentFilter? filter, bool includeDeleted);
}
