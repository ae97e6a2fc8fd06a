/*
 * Contract for terminal templates, with the same set of operations as the customer contract: id
 * lookup, full and updated-since lists, paging, stepping by order criteria, and single or bulk
 * saves.
 */
using Shared.Common;
using Shared.Data.Common;
using Shared.Data.Entities;

namespace Shared.Interfaces;

public interface ITerminalTemplateService
{
    Task<TerminalTemplate?> FindByIdAsync(Guid id, string[]? includes = null);
    Task<List<TerminalTemplate>> GetAllAsync(string[]? includes = null, bool includeDeleted = false);
    Task<List<TerminalTemplate>> GetUpdatedSinceAsync(DateTime dateTime, string[]? includes = null, bool includeDeleted = false);
    Task<PaginatedResult<TerminalTemplate>> GetPaginatedAsync(int pageNumber, int pageSize, string? search = null, string[]? includes = null);
    /// <summary>
    /// Like the customer contract, this one takes order criteria for the page order, where
    /// GetPaginatedAsync takes none.
    /// </summary>
    Task<PaginatedResult<TerminalTemplate>> GetPaginated2Async(int pageNumber, int pageSize, string? search = null, List<OrderCriterion<TerminalTemplate>>? orderCriteria = null, string[]? includes = null);
    /// <summary>
    /// GetFirst and GetLast give the two ends of the ordered list, and GetNext and GetPrevious give
    /// the neighbours of currentId in it. Each may return null.
    /// </summary>
    Task<TerminalTemplate?> GetFirstAsync(List<OrderCriterion<TerminalTemplate>>? orderCriteria = null, string[]? includes = null);
    Task<TerminalTemplate?> GetLastAsync(List<OrderCriterion<TerminalTemplate>>? orderCriteria = null, string[]? includes = null);
    Task<TerminalTemplate?> GetNextAsync(Guid currentId, List<OrderCriterion<TerminalTemplate>>? orderCriteria = null, string[]? includes = null);
    Task<TerminalTemplate?> GetPreviousAsync(Guid currentId, List<OrderCriterion<TerminalTemplate>>? orderCriteria = null, string[]? includes = null);

    /// <summary>
    /// Saves the template and its screens in one transaction; stored screens missing from the
    /// template are deleted.
    /// </summary>
    Task<TerminalTemplate> AddAsync(TerminalTemplate terminalTemplate);

    Task<TerminalTemplate> UpdateAsync(TerminalTemplate terminalTemplate);
    Task<TerminalTemplate> SaveAsync(TerminalTemplate terminalTemplate);
    /// <summary>
    /// Returns a flag for whether the delete took place.
    /// </summary>
    Task<bool> DeleteAsync(TerminalTemplate terminalTemplate);
    /// <summary>
    /// The tuple holds the created count first and the updated count second.
    /// </summary>
    Task<(int createdCount, int updatedCount)> SaveManyAsync(List<TerminalTemplate> terminalTemplates);
}
