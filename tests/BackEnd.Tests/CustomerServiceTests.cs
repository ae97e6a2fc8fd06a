/*
 * Runs ICustomerService directly on the back end, resolved from a new scope of the shared
 * BackEndHost, with RaisedEvents on the host watching the created, updated and deleted events it
 * raises. The first test stores three customers with SaveManyAsync. It then walks finds, filters,
 * search paging, ordering and navigation over them before updating, adding and soft-deleting. The
 * other two tests check that a delete or save naming a row not in the database changes nothing and
 * raises no events.
 */
using Shared.Common;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events;
using Shared.Interfaces;

namespace BackEnd.Tests;

/// <summary>
/// Only the first test stores customers, so first and last are its own.
/// </summary>
public class CustomerServiceTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    [Fact]
    public async Task Customers_AreFoundPagedNavigatedSavedManyAndDeleted()
    {
        // Subscribed before anything is deleted, so the single event checked at the end comes from
        // the delete of beta.
        using var deletedEvents = new RaisedEvents<EntityDeletedEvent<Customer>>(host);
        await using var scope = host.Scope();
        var service = BackEndHost.Get<ICustomerService>(scope);

        var (created, updated) = await service.SaveManyAsync(
        [
            new() { Code = "C1", VatNumber = "PT501", Name = "Alfa", Active = true },
            new() { Code = "C2", VatNumber = "PT502", Name = "Beta", Active = false },
            new() { Code = "C3", VatNumber = "PT503", Name = "Gama", Active = true },
        ]);
        // The tuple is (created, updated); none of the three had an id, so all were inserted.
        Assert.Equal((3, 0), (created, updated));

        var beta = (await service.FindByCodeAsync("C2"))!;
        Assert.Equal("Beta", beta.Name);
        Assert.Equal("C3", (await service.FindByVatNumberAsync("PT503"))!.Code);
        Assert.Equal("C1", (await service.FindByIdAsync((await service.FindByCodeAsync("C1"))!.Id!.Value))!.Code);
        Assert.Equal(["Alfa", "Gama"], (await service.GetAllAsync(new CustomerFilter { Active = true })).Select(c => c.Name));

        // The total counts every match of the search and the filter, not the page.
        var page = await service.GetPaginatedAsync(1, 1, "PT50", new CustomerFilter { Active = true });
        // "PT50" matches all three VAT numbers and the Active filter leaves two. Page 1 of size 1
        // shows Alfa, while TotalCount is 2.
        Assert.Equal((2, "Alfa"), (page.TotalCount, Assert.Single(page.Items).Name));
        var byCodeDesc = new List<OrderCriterion<Customer>> { new(c => c.Code!, SortDirection.Desc) };
        // The criteria cross the wire in their serializable form and come back on the back end.
        var crossed = byCodeDesc.Select(oc => SerializableOrderCriterion.FromOrderCriterion(oc).ToOrderCriterion<Customer>()).ToList();
        var page2 = await service.GetPaginated2Async(2, 2, null, crossed);
        // Code descending gives C3, C2, C1. With no filter, TotalCount counts all three, and page
        // 2 of size 2 holds only C1.
        Assert.Equal((3, "C1"), (page2.TotalCount, Assert.Single(page2.Items).Code));

        // In code-descending order C3 is first, C1 is last, and the customer after C2 is C1.
        Assert.Equal("C3", (await service.GetFirstAsync(byCodeDesc))!.Code);
        Assert.Equal("C1", (await service.GetLastAsync(byCodeDesc))!.Code);
        Assert.Equal("C1", (await service.GetNextAsync(beta.Id!.Value, byCodeDesc))!.Code);
        // In the default order Alfa comes just before Beta, and C3 is last, so nothing follows it.
        Assert.Equal("Alfa", (await service.GetPreviousAsync(beta.Id!.Value))!.Name);
        Assert.Null(await service.GetNextAsync((await service.FindByCodeAsync("C3"))!.Id!.Value));

        beta.Active = true;
        // beta has an id and is updated; C4 has none and is created, giving one of each.
        Assert.Equal((1, 1), await service.SaveManyAsync([beta, new() { Code = "C4", Name = "Delta" }]));
        Assert.True((await service.FindByCodeAsync("C2"))!.Active);
        // DateTime.MinValue admits every stored customer: the original three plus C4.
        Assert.Equal(4, (await service.GetUpdatedSinceAsync(DateTime.MinValue)).Count);

        // The delete is soft: beta is hidden from FindByCodeAsync and the default GetAllAsync, but
        // still counted with includeDeleted.
        Assert.True(await service.DeleteAsync(beta));
        Assert.Null(await service.FindByCodeAsync("C2"));
        Assert.Equal(3, (await service.GetAllAsync()).Count);
        Assert.Equal(4, (await service.GetAllAsync(includeDeleted: true)).Count);
        Assert.Equal(beta.Id, Assert.Single(deletedEvents.Items).Entity.Id);
    }

    [Fact]
    public async Task DeleteAsync_OfACustomerNeverStored_ReturnsFalse_AndRaisesNothing()
    {
        using var deletedEvents = new RaisedEvents<EntityDeletedEvent<Customer>>(host);
        await using var scope = host.Scope();
        var service = BackEndHost.Get<ICustomerService>(scope);

        // A random id and a null id both match no row, so each delete returns false.
        Assert.False(await service.DeleteAsync(new Customer { Id = Guid.NewGuid() }));
        Assert.False(await service.DeleteAsync(new Customer()));
        Assert.Empty(deletedEvents.Items);
    }

    [Fact]
    public async Task SaveAsync_WithAnIdThatNoRowHas_Throws_StoresNothing_AndRaisesNothing()
    {
        using var createdEvents = new RaisedEvents<EntityCreatedEvent<Customer>>(host);
        using var updatedEvents = new RaisedEvents<EntityUpdatedEvent<Customer>>(host);
        await using var scope = host.Scope();
        var service = BackEndHost.Get<ICustomerService>(scope);
        var id = Guid.NewGuid();

        // A save with an id that no row has throws instead of inserting a row under that id.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveAsync(new Customer { Id = id, Code = "X" }));
        Assert.Null(await service.FindByIdAsync(id));
        Assert.Empty(createdEvents.Items);
        Assert.Empty(updatedEvents.Items);
    }
}
