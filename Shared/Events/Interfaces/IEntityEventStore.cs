namespace Shared.Events.Interfaces;

/// <summary>
/// Hands each raised entity event to the handlers subscribed to its type.
/// </summary>
public interface IEntityEventStore
{
    Task Raise<TEvent>(TEvent entityEvent) where TEvent : notnull;

    /// <summary>
    /// The handler receives every raised event of type TEvent until the result is disposed.
    /// </summary>
    IDisposable Subscribe<TEvent>(Func<TEvent, Task> handler);
}
