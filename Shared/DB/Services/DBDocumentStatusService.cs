/*
 * Document-status service built on the shared base service, adding a lookup by code.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBDocumentStatusService : DBBaseEntityService<DocumentStatus>, IDocumentStatusService
{
    public DBDocumentStatusService(AppDbContext dbContext, IBaseEntityRepository<DocumentStatus> repository, IEntityEventStore entityEventStore)
        : base(dbContext, repository, entityEventStore)
    {
    }

    /// <summary>
    /// An exact, case-sensitive match; null when no status has the code.
    /// </summary>
    public async Task<DocumentStatus?> FindByCodeAsync(string code, string[]? includes = null)
    {
        // Every status is loaded with the includes and matched in memory; when codes are
        // duplicated, the first one in GetAllAsync's order wins.
        return (await GetAllAsync(includes)).FirstOrDefault(s => s.Code == code);
    }
}
