using System.Reflection;

namespace Shared.DB.Util;

/// <summary>
/// State that EfNoTrackingGraphLoader keeps across the levels of a load, and across calls that share it.
/// </summary>
public sealed class GraphLoadCache
{
    /// <summary>
    /// One identity map per root CLR type of an entity hierarchy.
    /// </summary>
    public Dictionary<Type, IdentityMap> IdentityMaps { get; } = new();

    /// <summary>
    /// The (parent, navigation name) pairs already loaded.
    /// </summary>
    public HashSet<(object Parent, string Navigation)> LoadedNavs { get; } = new(new LoadedNavComparer());

    public Dictionary<MemberInfo, Func<object, object?>> Getters { get; } = new();

    public Dictionary<MemberInfo, Action<object, object?>> Setters { get; } = new();

    /// <summary>
    /// Compares the parent by reference, so two equal entities stay two parents.
    /// </summary>
    private sealed class LoadedNavComparer : IEqualityComparer<(object Parent, string Navigation)>
    {
        public bool Equals((object Parent, string Navigation) x, (object Parent, string Navigation) y)
            => ReferenceEquals(x.Parent, y.Parent) && x.Navigation == y.Navigation;

        public int GetHashCode((object Parent, string Navigation) obj)
            => HashCode.Combine(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj.Parent), obj.Navigation);
    }
}
