/*
 * Reads the allocations of one document line straight from the repository; unlike the services
 * built on DBBaseEntityService, it holds no DbContext and no event store.
 */
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBDocumentLineAllocationService : IDocumentLineAllocationService
{
    private readonly IDocumentLineAllocationRepository _documentLineAllocationRepository;

    public DBDocumentLineAllocationService(IDocumentLineAllocationRepository documentLineAllocationRepository)
    {
        _documentLineAllocationRepository = documentLineAllocationRepository;
    }

    public async Task<List<DocumentLineAllocation>> GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes = null)
    {
        return await _documentLineAllocationRepository.GetByDocumentLineIdAsync(documentLineId, includes);
    }
}
