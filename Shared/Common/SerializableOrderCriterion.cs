using System.Linq.Expressions;
using Shared.Data.Common;

namespace Shared.Common;

/// <summary>
/// An order criterion that can cross the wire: the member path of its key ("Name", "Series.Code")
/// and its direction.
/// </summary>
public class SerializableOrderCriterion
{
    public string PropertyName { get; set; } = string.Empty;
    public SortDirection Direction { get; set; }

    /// <summary>
    /// The key selector must be a chain of members of its parameter; anything else throws.
    /// </summary>
    public static SerializableOrderCriterion FromOrderCriterion<T>(OrderCriterion<T> orderCriterion)
    {
        var body = orderCriterion.KeySelector.Body;
        if (body is UnaryExpression { NodeType: ExpressionType.Convert } convert)
            body = convert.Operand;

        var names = new Stack<string>();
        while (body is MemberExpression member)
        {
            names.Push(member.Member.Name);
            body = member.Expression!;
        }

        if (body is not ParameterExpression || names.Count == 0)
            throw new ArgumentException($"The key selector {orderCriterion.KeySelector} is not a member path.", nameof(orderCriterion));

        return new SerializableOrderCriterion { PropertyName = string.Join('.', names), Direction = orderCriterion.Direction };
    }

    public OrderCriterion<T> ToOrderCriterion<T>()
    {
        var parameter = Expression.Parameter(typeof(T), "e");
        Expression body = parameter;
        foreach (var name in PropertyName.Split('.'))
            body = Expression.PropertyOrField(body, name);

        return new OrderCriterion<T>(
            Expression.Lambda<Func<T, object>>(Expression.Convert(body, typeof(object)), parameter),
            Direction);
    }
}
