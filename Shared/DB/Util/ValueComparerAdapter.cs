using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Shared.DB.Util;

/// <summary>
/// An EF ValueComparer used as an IEqualityComparer of object, for key dictionaries.
/// </summary>
public sealed class ValueComparerAdapter(ValueComparer comparer) : IEqualityComparer<object>
{
    public new bool Equals(object? x, object? y) => comparer.Equals(x, y);

    public int GetHashCode(object obj) => comparer.GetHashCode(obj);
}
