namespace Shared.Common;

/// <summary>
/// One page of a list and the number of items in the whole list; pages start at 1.
/// </summary>
public class PaginatedResult<T>
{
    public List<T> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
