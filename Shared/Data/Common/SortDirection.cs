/*
 * Sort order of an OrderCriterion; Asc is the enum's default value.
 */
namespace Shared.Data.Common;

public enum SortDirection
{
    Asc,
    Desc
}
