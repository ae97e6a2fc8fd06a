/*
 * Routes events to subscribers by runtime type. Subscribe stores the event type with the handler
 * wrapped to take object. Raise picks every handler whose type the event is an instance of, so a
 * handler for a base type or interface also runs, in subscription order. Handlers are copied out
 * under the lock and run outside it, so a handler may subscribe or dispose without deadlock and
 * without changing the raise in progress.
 */
using Shared.Events.Interfaces;

namespace Shared.Events;

/// <summary>
/// Handlers run one after another on the raiser's call; a handler that throws fails the Raise.
/// </summary>
public class EntityEventStore : IEntityEventStore
{
    private readonly Lock _lock = new();
    private readonly List<(Type EventType, Func<object, Task> Handler)> _subscriptions = [];

    public async Task Raise<TEvent>(TEvent entityEvent) where TEvent : notnull
    {
        List<Func<object, Task>> handlers;
        lock (_lock)
            handlers = _subscriptions.Where(s => s.EventType.IsInstanceOfType(entityEvent)).Select(s => s.Handler).ToList();

        foreach (var handler in handlers)
            await handler(entityEvent);
    }

    public IDisposable Subscribe<TEvent>(Func<TEvent, Task> handler)
    {
        (Type, Func<object, Task>) subscription = (typeof(TEvent), entityEvent => handler((TEvent)entityEvent));
        lock (_lock)
            _subscriptions.Add(subscription);

        return new Subscription(() =>
        {
            lock (_lock)
                _subscriptions.Remove(subscription);
        });
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
