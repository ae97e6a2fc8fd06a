/*
 * Checks that the entity event store delivers a raised event only to handlers subscribed to its
 * exact type, and that disposing a subscription's handle ends delivery to that handler alone.
 */
using Shared.Data.Entities;
using Shared.Events;
using Shared.Events.Interfaces;

namespace BackEnd.Tests;

public class EntityEventStoreTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    [Fact]
    public async Task Raise_HandsAnEventToTheSubscribersOfItsTypeOnly_UntilTheyUnsubscribe()
    {
        var store = host.App.Services.GetRequiredService<IEntityEventStore>();
        var customer = new Customer { Id = Guid.NewGuid() };
        var received = new List<object>();
        var created = store.Subscribe<EntityCreatedEvent<Customer>>(e => { received.Add(e); return Task.CompletedTask; });
        using var updated = store.Subscribe<EntityUpdatedEvent<Customer>>(e => { received.Add(e); return Task.CompletedTask; });

        await store.Raise(new EntityCreatedEvent<Customer>(customer));
        Assert.IsType<EntityCreatedEvent<Customer>>(Assert.Single(received));

        // Once the created handle is disposed, the second created event adds nothing and the
        // updated event lands, so the list holds two items.
        created.Dispose();
        await store.Raise(new EntityCreatedEvent<Customer>(customer));
        await store.Raise(new EntityUpdatedEvent<Customer>(customer));
        Assert.Equal(2, received.Count);
        Assert.IsType<EntityUpdatedEvent<Customer>>(received[1]);
    }
}
