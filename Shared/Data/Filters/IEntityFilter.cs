namespace Shared.Data.Filters;

/// <summary>
/// Marks a filter that a repository's ApplyFilters reads.
/// </summary>
public interface IEntityFilter
{
}
