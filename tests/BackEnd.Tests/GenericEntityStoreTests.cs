using Microsoft.EntityFrameworkCore;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace BackEnd.Tests;

/// <summary>
/// DBBaseEntityRepository through the program's container: Document's repository adds nothing to
/// these operations but its default order by Date.
/// </summary>
public class GenericEntityStoreTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    [Fact]
    public async Task GenericStore_FindsWithIncludes_Lists_Pages_Navigates_Updates_Deletes_AndSyncs()
    {
        await using var scope = host.Scope();
        var products = BackEndHost.Get<IBaseEntityRepository<Product>>(scope);
        var documents = BackEndHost.Get<IBaseEntityRepository<Document>>(scope);
        var stockTrackingTypes = BackEndHost.Get<IStockTrackingTypeRepository>(scope);

        // Find by id with includes, through the graph loader.
        var tracking = await stockTrackingTypes.AddAsync(new StockTrackingType());
        var product = await products.AddAsync(new Product
        {
            Name = "Ovos L", StockTrackingTypeId = tracking.Id!.Value, ProductTypeId = ProductType.RawEggId,
            ProductUoms = [new ProductUom { UOMId = UOM.BaseUnitId, Factor = 30 }]
        });
        var found = await products.FindByIdAsync(product.Id!.Value, ["ProductType", "ProductUoms", "ProductUoms.UOM"]);
        Assert.Equal("rawegg", found!.ProductType!.Code);
        Assert.Equal("Unidade", Assert.Single(found.ProductUoms!).UOM!.Name);
        Assert.Null(await products.FindByIdAsync(Guid.NewGuid(), ["ProductType"]));

        // Add many, by ids, count, list and page in the default order.
        var added = await documents.AddManyAsync([
            new Document { Number = "A", Date = new DateTime(2025, 1, 1) },
            new Document { Number = "B", Date = new DateTime(2025, 1, 2) },
            new Document { Number = "C", Date = new DateTime(2025, 1, 3) }]);
        var ids = added.Select(d => d.Id!.Value).ToList();
        Assert.Equal(3, (await documents.GetByIdsAsync(ids)).Count);
        Assert.Equal(3, await documents.GetCountAsync());
        Assert.Equal(ids, (await documents.GetAllAsync()).Select(d => d.Id!.Value));
        Assert.Equal(ids.Skip(2), (await documents.GetPaginatedAsync(2, 2)).Select(d => d.Id!.Value));

        // Page, first, last, next and previous with given criteria.
        List<OrderCriterion<Document>> byDateDesc = [new(d => d.Date, SortDirection.Desc)];
        Assert.Equal(["C", "B"], (await documents.GetPaginated2Async(1, 2, null, byDateDesc)).Select(d => d.Number));
        Assert.Equal("C", (await documents.GetFirstAsync(byDateDesc))!.Number);
        Assert.Equal("A", (await documents.GetLastAsync(byDateDesc))!.Number);
        var b = added.Single(d => d.Number == "B");
        Assert.Equal("A", (await documents.GetNextAsync(b.Id!.Value, byDateDesc))!.Number);
        Assert.Equal("C", (await documents.GetPreviousAsync(b.Id!.Value, byDateDesc))!.Number);
        Assert.Null(await documents.GetNextAsync(added.Single(d => d.Number == "A").Id!.Value, byDateDesc));

        // Update with the concurrency version: the caller's version must still be stored.
        var stale = (await documents.FindByIdAsync(b.Id!.Value))!;
        var fresh = (await documents.FindByIdAsync(b.Id!.Value))!;
        fresh.Number = "B2";
        Assert.Equal(1, (await documents.UpdateAsync(fresh)).ConcurrencyVersion);
        stale.Number = "B3";
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => documents.UpdateAsync(stale));
        BackEndHost.Get<Shared.Data.DbContexts.AppDbContext>(scope).ChangeTracker.Clear();

        // Add or update adds an unknown id and updates a known one.
        var upserted = new Document { Id = Guid.NewGuid(), Number = "D" };
        await documents.AddOrUpdateAsync(upserted);
        upserted.Number = "D2";
        await documents.AddOrUpdateAsync(upserted);
        Assert.Equal("D2", (await documents.FindByIdAsync(upserted.Id!.Value))!.Number);

        // Soft delete and delete many hide rows, which includeDeleted shows.
        Assert.True(await documents.DeleteAsync(upserted.Id!.Value));
        Assert.False(await documents.DeleteAsync(Guid.NewGuid()));
        Assert.True(await documents.DeleteManyAsync([ids[0], ids[1]]));
        Assert.Single(await documents.GetAllAsync());
        Assert.Equal(4, (await documents.GetAllAsync(includeDeleted: true)).Count);

        // Last updated and updated since.
        var lastUpdated = (await documents.GetLastUpdatedAtAsync(includeDeleted: true))!.Value;
        Assert.Equal(4, (await documents.GetUpdatedSinceAsync(added.Min(d => d.UpdatedAt), null, true)).Count);
        Assert.Single(await documents.GetUpdatedSinceAsync(lastUpdated, (string[]?)null, true));
    }

    [Fact]
    public async Task Sync_TakesOnlyNewerRows_SyncAllMarksMissingRowsDeleted_AndSyncManyUpserts()
    {
        await using var scope = host.Scope();
        var series = BackEndHost.Get<IBaseEntityRepository<Series>>(scope);
        var db = BackEndHost.Get<Shared.Data.DbContexts.AppDbContext>(scope);

        var kept = await series.AddAsync(new Series { Code = "S1" });
        var dropped = await series.AddAsync(new Series { Code = "S2" });
        db.ChangeTracker.Clear();

        // Sync: an older copy leaves the row, a newer one replaces it, an unknown deleted one is not added.
        Assert.Equal("S1", (await series.SyncAsync(new Series { Id = kept.Id, Code = "old", UpdatedAt = kept.UpdatedAt.AddDays(-1) })).Code);
        db.ChangeTracker.Clear();
        await series.SyncAsync(new Series { Id = kept.Id, Code = "S1b", UpdatedAt = kept.UpdatedAt.AddDays(1) });
        db.ChangeTracker.Clear();
        await series.SyncAsync(new Series { Id = Guid.NewGuid(), Code = "gone", IsDeleted = true });
        Assert.Equal(["S1b", "S2"], (await series.GetAllAsync()).Select(s => s.Code).Order());
        db.ChangeTracker.Clear();

        // Sync all: the incoming list is the whole set; a row missing from it is marked deleted.
        var newer = DateTime.UtcNow.AddDays(2);
        await series.SyncAllAsync([new Series { Id = kept.Id, Code = "S1c", UpdatedAt = newer }, new Series { Id = Guid.NewGuid(), Code = "S3" }]);
        db.ChangeTracker.Clear();
        Assert.Equal(["S1c", "S3"], (await series.GetAllAsync()).Select(s => s.Code).Order());

        // Sync many: upserts the given rows and copies their deletion flag.
        await series.SyncManyAsync([new Series { Id = kept.Id, Code = "S1d", UpdatedAt = newer.AddDays(1), IsDeleted = true }, new Series { Id = Guid.NewGuid(), Code = "S4" }]);
        db.ChangeTracker.Clear();
        Assert.Equal(["S3", "S4"], (await series.GetAllAsync()).Select(s => s.Code).Order());
        Assert.Equal("S1d", (await series.GetAllAsync(includeDeleted: true)).Single(s => s.Id == kept.Id).Code);
        Assert.True((await series.GetAllAsync(includeDeleted: true)).Single(s => s.Id == dropped.Id).IsDeleted);

        // A soft-deleted row is still found: a newer copy restores it, and add or update updates it.
        await series.SyncAsync(new Series { Id = dropped.Id, Code = "S2b", UpdatedAt = newer.AddDays(2) });
        db.ChangeTracker.Clear();
        await series.AddOrUpdateAsync(new Series { Id = kept.Id, Code = "S1e" });
        db.ChangeTracker.Clear();
        Assert.Equal(["S1e", "S2b", "S3", "S4"], (await series.GetAllAsync()).Select(s => s.Code).Order());
    }

    [Fact]
    public async Task Navigation_InTheDefaultNameOrder_BreaksTiesById_AndSearchCoversNonTextFields()
    {
        await using var scope = host.Scope();
        var customers = BackEndHost.Get<ICustomerRepository>(scope);
        var a = await customers.AddAsync(new Customer { Id = new Guid("00000000-0000-0000-0000-0000000000a1"), Name = "Same" });
        var b = await customers.AddAsync(new Customer { Id = new Guid("00000000-0000-0000-0000-0000000000b1"), Name = "Same" });
        var c = await customers.AddAsync(new Customer { Name = "Zulu" });

        Assert.Equal(b.Id, (await customers.GetNextAsync(a.Id!.Value))!.Id);
        Assert.Equal(c.Id, (await customers.GetNextAsync(b.Id!.Value))!.Id);
        Assert.Equal(a.Id, (await customers.GetPreviousAsync(b.Id!.Value))!.Id);
        Assert.Null(await customers.GetPreviousAsync(a.Id!.Value));
        Assert.Equal(c.Id, (await customers.GetLastAsync())!.Id);

        // Activity statuses search their Id as well as their code.
        var statuses = BackEndHost.Get<IActivityStatusRepository>(scope);
        Assert.Equal(1, await statuses.GetCountAsync("ACTIVE"));
        Assert.Equal(1, await statuses.GetCountAsync(ActivityStatus.ActiveId.ToString()[..8]));
    }
}
