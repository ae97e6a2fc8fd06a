/*
 * Declares packaging material allocation storage, adding a read of the allocations of one
 * document.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface IPackagingMaterialAllocationRepository : IBaseEntityRepository<PackagingMaterialAllocation>
{
    Task<List<PackagingMaterialAllocation>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null);
}
