/*
 * Service for the mappings between document types and document statuses, built on the shared base
 * service, with a lookup by document type.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBDocumentTypeDocumentStatusMappingService : DBBaseEntityService<DocumentTypeDocumentStatusMapping>, IDocumentTypeDocumentStatusMappingService
{
    public DBDocumentTypeDocumentStatusMappingService(AppDbContext dbContext, IBaseEntityRepository<DocumentTypeDocumentStatusMapping> repository, IEntityEventStore entityEventStore)
        : base(dbContext, repository, entityEventStore)
    {
    }

    public async Task<List<DocumentTypeDocumentStatusMapping>> GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes = null)
    {
        // All mappings are loaded and filtered in memory, so each call reads the whole set; an
        // unknown type id gives an empty list.
        return (await GetAllAsync(includes)).Where(m => m.DocumentTypeId == documentTypeId).ToList();
    }
}
