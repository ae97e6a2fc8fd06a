namespace Shared.DB.Util;

/// <summary>
/// The canonical instance of each entity of one type, keyed by primary key under the key's comparer.
/// </summary>
public sealed class IdentityMap(IEqualityComparer<object> keyComparer)
{
    public Dictionary<object, object> Entities { get; } = new(keyComparer);
}
