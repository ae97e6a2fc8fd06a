/*
 * Tests the client's customer service against a running back end, with a local event store
 * recording what the client raises. The first test walks through every customer operation in turn,
 * and its counts and orders rest on the order of its own saves. The second checks that a back-end
 * failure reaches the caller as a HubException and raises no event.
 */
using Microsoft.AspNetCore.SignalR;
using Shared.Client.Services;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events;

namespace BackEnd.Tests;

/// <summary>
/// Only the first test stores customers, so the lists and pages are its own.
/// </summary>
public class ClientCustomerTests(ClientHost host) : IClassFixture<ClientHost>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own event store while the
    /// ClientHost fixture is shared.
    /// </summary>
    private readonly EntityEventStore _events = new();

    [Fact]
    public async Task Customers_AreSavedFoundPagedNavigatedAndDeletedThroughTheHub_WithTheirEventsOnTheClient()
    {
        // The recorders are set up before any call, so every event from the calls below is
        // captured.
        using var created = new RaisedEvents<EntityCreatedEvent<Customer>>(_events);
        using var updated = new RaisedEvents<EntityUpdatedEvent<Customer>>(_events);
        using var deleted = new RaisedEvents<EntityDeletedEvent<Customer>>(_events);
        using var changed = new RaisedEvents<EntitiesChangedEvent<Customer>>(_events);
        var service = new ApiCustomerService(host.Client, _events);
        // Taken before the first add, so GetUpdatedSinceAsync below returns all three customers
        // saved after it.
        var since = DateTime.UtcNow;

        var alfa = await service.AddAsync(new Customer { Code = "C1", VatNumber = "PT501", Name = "Alfa", Active = true });
        var beta = await service.AddAsync(new Customer { Code = "C2", VatNumber = "PT502", Name = "Beta" });
        beta.Name = "Beta 2";
        await service.UpdateAsync(beta);
        var gama = await service.SaveAsync(new Customer { Code = "C3", VatNumber = "PT503", Name = "Gama", Active = true });
        alfa.Active = false;
        await service.SaveAsync(alfa);
        // Alfa and Beta are added and Gama is saved new, giving 3 created. The Beta update and the
        // Alfa save give 2 updated.
        Assert.Equal((3, 2), (created.Items.Count, updated.Items.Count));

        Assert.Equal("Beta 2", (await service.FindByIdAsync(beta.Id!.Value))!.Name);
        Assert.Equal(gama.Id, (await service.FindByCodeAsync("C3"))!.Id);
        Assert.Equal(alfa.Id, (await service.FindByVatNumberAsync("PT501"))!.Id);
        // Only Gama is still active: Alfa was set inactive and Beta never had Active set.
        Assert.Equal(["C3"], (await service.GetAllAsync(new CustomerFilter { Active = true })).Select(c => c.Code));
        Assert.Equal(3, (await service.GetUpdatedSinceAsync(since)).Count);

        var page = await service.GetPaginatedAsync(1, 2, "PT50");
        // All three VAT numbers match PT50, so TotalCount is 3 while the page of size 2 holds 2.
        Assert.Equal((3, 2), (page.TotalCount, page.Items.Count));
        // The criteria cross in their serializable form and are turned back on the back end.
        var page2 = await service.GetPaginated2Async(1, 2, null, [new(c => c.Code!, SortDirection.Desc)]);
        Assert.Equal(3, page2.TotalCount);
        Assert.Equal(["C3", "C2"], page2.Items.Select(c => c.Code));

        // With no criteria the order runs C1, C2, C3, so C2's neighbours are C3 after and C1
        // before.
        Assert.Equal(alfa.Id, (await service.GetFirstAsync())!.Id);
        Assert.Equal(gama.Id, (await service.GetLastAsync())!.Id);
        Assert.Equal(gama.Id, (await service.GetNextAsync(beta.Id!.Value))!.Id);
        Assert.Equal(alfa.Id, (await service.GetPreviousAsync(beta.Id!.Value))!.Id);
        // An order criterion crosses the hub, and the connection stays usable after.
        List<OrderCriterion<Customer>> byCodeDesc = [new(c => c.Code!, SortDirection.Desc)];
        // Sorting by code descending reverses the order: C3 first, C1 last, and the customer after
        // C2 is C1.
        Assert.Equal(gama.Id, (await service.GetFirstAsync(byCodeDesc))!.Id);
        Assert.Equal(alfa.Id, (await service.GetLastAsync(byCodeDesc))!.Id);
        Assert.Equal(alfa.Id, (await service.GetNextAsync(beta.Id!.Value, byCodeDesc))!.Id);
        Assert.Equal(gama.Id, (await service.GetPreviousAsync(beta.Id!.Value, byCodeDesc))!.Id);

        // The tuple crosses as (created, updated).
        gama.Name = "Gama 2";
        // Gama is already stored while C4 and C5 are new, giving 2 created and 1 updated, reported
        // in one EntitiesChangedEvent.
        Assert.Equal((2, 1), await service.SaveManyAsync([gama, new() { Code = "C4" }, new() { Code = "C5" }]));
        var counts = Assert.Single(changed.Items);
        Assert.Equal((2, 1), (counts.CreatedCount, counts.UpdatedCount));

        // Deleting Beta makes C2 unfindable and raises one deleted event carrying Beta's id.
        Assert.True(await service.DeleteAsync(beta));
        Assert.Null(await service.FindByCodeAsync("C2"));
        Assert.Equal(beta.Id, Assert.Single(deleted.Items).Entity.Id);
    }

    [Fact]
    public async Task AHubError_SurfacesOnTheClientAsAnException_AndRaisesNoEvent()
    {
        using var updated = new RaisedEvents<EntityUpdatedEvent<Customer>>(_events);
        var service = new ApiCustomerService(host.Client, _events);

        // The back end's update throws for an id that no row has.
        var error = await Assert.ThrowsAsync<HubException>(() => service.SaveAsync(new Customer { Id = Guid.NewGuid(), Code = "X" }));
        // The hub error message names the back-end method that failed.
        Assert.Contains("Customer_UpdateAsync", error.Message);
        // The failed save raises no update event.
        Assert.Empty(updated.Items);
    }
}
