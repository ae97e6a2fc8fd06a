/*
 * Document-line service built on the shared base service, adding a read of one document's lines
 * and exposing the inherited add and update through the line interface.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBDocumentLineService : DBBaseEntityService<DocumentLine>, IDocumentLineService
{
    private readonly IDocumentLineRepository _documentLineRepository;

    public DBDocumentLineService(AppDbContext dbContext, IDocumentLineRepository documentLineRepository, IEntityEventStore entityEventStore)
        : base(dbContext, documentLineRepository, entityEventStore)
    {
        _documentLineRepository = documentLineRepository;
    }

    public async Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null)
    {
        return await _documentLineRepository.GetByDocumentIdAsync(documentId, includes);
    }

    /// <summary>
    /// Explicit implementations are not found by simple name lookup, so the AddAsync and
    /// UpdateAsync called here are the inherited ones, not these members, and the call does not
    /// recurse.
    /// </summary>
    async Task<DocumentLine?> IDocumentLineService.AddAsync(DocumentLine documentLine) => await AddAsync(documentLine);

    async Task<DocumentLine?> IDocumentLineService.UpdateAsync(DocumentLine documentLine) => await UpdateAsync(documentLine);
}
