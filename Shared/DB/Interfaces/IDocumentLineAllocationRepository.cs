/*
 * Declares document line allocation storage, adding a read of the allocations of one document
 * line.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IDocumentLineAllocationRepository : IBaseEntityRepository<DocumentLineAllocation>
{
    Task<List<DocumentLineAllocation>> GetByDocumentLineIdAsync(Guid documentLineId, string[]? includes = null);
}
