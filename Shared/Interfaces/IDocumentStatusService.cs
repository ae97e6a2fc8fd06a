/*
 * Contract for reading document statuses, either one by its code or all of them.
 */
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface IDocumentStatusService
{
    Task<DocumentStatus?> FindByCodeAsync(string code, string[]? includes = null);
    Task<List<DocumentStatus>> GetAllAsync(string[]? includes = null, bool includeDeleted = false);
}
