/*
 * Pairs a sort key expression with its direction; repository queries take lists of these.
 */
using System.Linq.Expressions;

namespace Shared.Data.Common;

public class OrderCriterion<T>(Expression<Func<T, object>> keySelector, SortDirection direction)
{
    public Expression<Func<T, object>> KeySelector { get; } = keySelector;
    public SortDirection Direction { get; } = direction;
}
