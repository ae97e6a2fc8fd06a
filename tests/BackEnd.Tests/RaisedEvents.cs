using Shared.Events.Interfaces;

namespace BackEnd.Tests;

/// <summary>
/// The events of one type that an event store (the program's, or a client's) hands out while this
/// is not disposed.
/// </summary>
public sealed class RaisedEvents<TEvent> : IDisposable
{
    private readonly IDisposable _subscription;

    public RaisedEvents(BackEndHost host) : this(host.App.Services.GetRequiredService<IEntityEventStore>())
    {
    }

    public RaisedEvents(IEntityEventStore store)
    {
        _subscription = store.Subscribe<TEvent>(entityEvent =>
        {
            lock (Items)
                Items.Add(entityEvent);
            return Task.CompletedTask;
        });
    }

    public List<TEvent> Items { get; } = [];

    public void Dispose() => _subscription.Dispose();
}
