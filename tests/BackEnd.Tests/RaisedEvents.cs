using Shared.Events.Interfaces;

namespace BackEnd.Tests;

/// <summary>
/// The events of one type that the program's event store hands out while this is not disposed.
/// </summary>
public sealed class RaisedEvents<TEvent> : IDisposable
{
    private readonly IDisposable _subscription;

    public RaisedEvents(BackEndHost host)
    {
        _subscription = host.App.Services.GetRequiredService<IEntityEventStore>().Subscribe<TEvent>(entityEvent =>
        {
            lock (Items)
                Items.Add(entityEvent);
            return Task.CompletedTask;
        });
    }

    public List<TEvent> Items { get; } = [];

    public void Dispose() => _subscription.Dispose();
}
