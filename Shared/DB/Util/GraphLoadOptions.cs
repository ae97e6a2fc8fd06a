namespace Shared.DB.Util;

/// <summary>
/// Settings of one EfNoTrackingGraphLoader run.
/// </summary>
public sealed class GraphLoadOptions
{
    /// <summary>
    /// Skips a navigation of a parent that an earlier path or call sharing the cache already loaded.
    /// </summary>
    public bool RememberLoadedNavigations { get; init; } = true;

    /// <summary>
    /// Sets the inverse navigation of each loaded entity back to its parent.
    /// </summary>
    public bool SetInverseReferenceNavigations { get; init; } = true;

    /// <summary>
    /// The most keys sent in one IN clause.
    /// </summary>
    public int InClauseBatchSize { get; init; } = 500;
}
