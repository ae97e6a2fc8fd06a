/*
 * Exercises IDocumentService, IDocumentLineService and IDocumentLineAllocationService on the back
 * end, each resolved from a new scope of the shared BackEndHost. AddTypeAndSeriesAsync inserts a
 * new type and series per call, so each test reads only its own documents by type and series.
 * SaveAsync saves each document in a scope of its own, so later reads use a different context from
 * the one that wrote. The tests cover how a graph of document, lines, allocations and lots is
 * written and merged on a later save, lookups, search, counts, paging, navigation and dates within
 * type and series, status changes by code, and a failed save that leaves no rows and no events.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events;
using Shared.Interfaces;

namespace BackEnd.Tests;

public class DocumentServiceTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    /// <summary>
    /// The id the back end is expected to give the status whose code is "confirmed".
    /// </summary>
    private static readonly Guid ConfirmedId = new("0a110000-0000-0000-0000-000000000110");

    /// <summary>
    /// Returns the entities, not just their ids, so tests can pass them as navigations. Each call
    /// inserts new rows.
    /// </summary>
    private async Task<(DocumentType Type, Series Series)> AddTypeAndSeriesAsync()
    {
        await using var scope = host.Scope();
        var db = BackEndHost.Get<AppDbContext>(scope);
        var type = new DocumentType { Code = "GR" };
        var series = new Series { Code = "2025" };
        db.AddRange(type, series);
        await db.SaveChangesAsync();
        return (type, series);
    }

    /// <summary>
    /// Each save runs in its own scope, which is disposed before the returned document is used.
    /// </summary>
    private async Task<Document> SaveAsync(Document document)
    {
        await using var scope = host.Scope();
        return await BackEndHost.Get<IDocumentService>(scope).SaveDocumentAsync(document);
    }

    [Fact]
    public async Task SaveDocumentAsync_StoresANewDocumentWithLinesAndAllocations_ThenWhatALaterSaveAddsToThem()
    {
        var (type, series) = await AddTypeAndSeriesAsync();
        using var created = new RaisedEvents<EntityCreatedEvent<Document>>(host);
        using var updated = new RaisedEvents<EntityUpdatedEvent<Document>>(host);
        UOM unit;
        Location production;
        await using (var scope = host.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(scope);
            // Read with AsNoTracking in a scope that is then disposed, so the save receives
            // detached instances of rows that already exist.
            unit = await db.UOM.AsNoTracking().SingleAsync(u => u.Id == UOM.BaseUnitId);
            production = await db.Location.AsNoTracking().SingleAsync(l => l.Id == Location.ProductionId);
        }

        // Stored rows come in as navigations: each must be written as its id, never inserted again.
        var saved = await SaveAsync(new Document
        {
            DocumentType = type,
            Series = series,
            Number = "GR 1",
            Date = new DateTime(2025, 5, 2),
            DocumentLines =
            [
                new()
                {
                    // The same unit instance appears on the line and on the allocation.
                    UOM = unit,
                    Quantity = 10,
                    DocumentLineAllocations = [new() { UOM = unit, DestinationLocation = production, Quantity = 10, Lot = new Lot { Code = "L1", LotTypeId = LotType.RawEggId } }],
                },
            ],
        });

        var line = Assert.Single(saved.DocumentLines!);
        var allocation = Assert.Single(line.DocumentLineAllocations!);
        // The type and series navigations are stored as DocumentTypeId and SeriesId, and the line
        // gets the document's id.
        Assert.Equal((type.Id, series.Id, saved.Id), (saved.DocumentTypeId, saved.SeriesId, line.DocumentId));
        // The allocation receives both the document id and its line's id, and its UOM and location
        // navigations become ids.
        Assert.Equal((saved.Id, line.Id, UOM.BaseUnitId, Location.ProductionId), (allocation.DocumentId, allocation.DocumentLineId, allocation.UOMId, allocation.DestinationLocationId));
        Assert.NotNull(allocation.LotId);
        Assert.Equal(saved.Id, Assert.Single(created.Items).Entity.Id);

        // A second allocation on the existing line, with a new lot L2 that has no lot type.
        line.DocumentLineAllocations!.Add(new() { Quantity = 5, Lot = new Lot { Code = "L2" } });
        // A new line whose allocation refers to the already stored L1 by LotId only.
        saved.DocumentLines!.Add(new() { Quantity = 3, DocumentLineAllocations = [new() { Quantity = 3, LotId = allocation.LotId }] });
        saved.Number = "GR 1A";
        saved = await SaveAsync(saved);

        // The create left ConcurrencyVersion at 0 and this update raises it to 1.
        Assert.Equal(("GR 1A", 1), (saved.Number, saved.ConcurrencyVersion));
        // Ordered by quantity, the line of 10 now has two allocations and the new line of 3 has
        // one.
        Assert.Equal([2, 1], saved.DocumentLines!.OrderByDescending(l => l.Quantity).Select(l => l.DocumentLineAllocations!.Count));
        // Allocations added on the resave, including those on the new line, also receive the
        // document id.
        Assert.All(saved.DocumentLines!.SelectMany(l => l.DocumentLineAllocations!), a => Assert.Equal(saved.Id, a.DocumentId));
        await using (var scope = host.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(scope);
            // One row per code: L1 was not inserted again through LotId, and L2 was added once.
            Assert.Equal(["L1", "L2"], await db.Lot.Where(l => l.Code == "L1" || l.Code == "L2").Select(l => l.Code).OrderBy(c => c).ToListAsync());
            // Passing the type as a navigation did not insert a second copy of it.
            Assert.Equal(1, await db.DocumentType.CountAsync(t => t.Id == type.Id));
        }
        // The resave raises one update event and no further create.
        Assert.Equal(saved.Id, Assert.Single(updated.Items).Entity.Id);
    }

    [Fact]
    public async Task Documents_AreFoundListedCountedPagedSetToAStatusAndSynced()
    {
        var (type, series) = await AddTypeAndSeriesAsync();
        var tag = Guid.NewGuid().ToString("N");
        var first = await SaveAsync(new Document { DocumentTypeId = type.Id, SeriesId = series.Id, Number = $"{tag}-1", Barcode = $"B{tag}", Date = new DateTime(2025, 1, 1) });
        var related = await SaveAsync(new Document { DocumentTypeId = type.Id, SeriesId = series.Id, Number = $"{tag}-2", Date = new DateTime(2025, 1, 2), RelatedDocumentId = first.Id });
        // The third document is soft-deleted. Queries leave it out unless includeDeleted is
        // passed.
        await SaveAsync(new Document { DocumentTypeId = type.Id, SeriesId = series.Id, Number = $"{tag}-3", Date = new DateTime(2025, 1, 3), IsDeleted = true });

        await using var scope = host.Scope();
        var service = BackEndHost.Get<IDocumentService>(scope);
        var firstId = first.Id!.Value;

        Assert.Equal($"{tag}-1", (await service.FindByIdAsync(firstId))!.Number);
        Assert.Equal(firstId, (await service.FindByBarcodeAsync($"B{tag}"))!.Id);
        Assert.Equal(related.Id, (await service.FindByRelatedDocumentIdAsync(firstId))!.Id);
        Assert.Equal([first.Id, related.Id], (await service.GetDocumentWithRelatedList(firstId)).Select(d => d.Id));

        // The "N" tag is lower-case hex, so matching its upper-case form shows the search ignores
        // case.
        Assert.Equal([first.Id, related.Id], (await service.GetAllAsync(tag.ToUpperInvariant())).Select(d => d.Id));
        Assert.Equal(3, (await service.GetAllAsync(tag, includeDeleted: true)).Count);
        Assert.Equal([related.Id], (await service.GetAllAsync(null, new DocumentFilter { RelatedDocumentId = firstId })).Select(d => d.Id));
        Assert.Equal(2, await service.GetCountAsync(new DocumentFilter { SeriesId = series.Id }));
        Assert.Equal(3, await service.GetCountAsync(new DocumentFilter { SeriesId = series.Id }, includeDeleted: true));

        // Page 2 of size 1 over the two visible tagged documents holds related, and the deleted
        // one is not counted.
        var page = await service.GetPaginatedAsync(2, 1, tag);
        Assert.Equal((2, related.Id), (page.TotalCount, Assert.Single(page.Items).Id));
        var ofSeries = await service.GetPaginatedOfTypeAndSeriesAsync(type.Id, series.Id, 1, 1);
        Assert.Equal((2, first.Id), (ofSeries.TotalCount, Assert.Single(ofSeries.Items).Id));

        var confirmed = await service.SetDocumentStatusAsync(firstId, "confirmed");
        // A status change is an update: it sets the id behind the code and raises the version from
        // 0 to 1.
        Assert.Equal((ConfirmedId, 1), (confirmed.DocumentStatusId, confirmed.ConcurrencyVersion));
        Assert.Equal(ConfirmedId, (await service.FindByIdAsync(firstId))!.DocumentStatusId);

        // The id is set here, and SyncManyAsync stores the row under it.
        var synced = new Document { Id = Guid.NewGuid(), DocumentTypeId = type.Id, SeriesId = series.Id, Number = $"{tag}-4" };
        await service.SyncManyAsync([synced]);
        Assert.Equal($"{tag}-4", (await service.FindByIdAsync(synced.Id.Value))!.Number);
    }

    [Fact]
    public async Task Navigation_AndDates_StayWithinTheTypeAndSeries()
    {
        var (type, series) = await AddTypeAndSeriesAsync();
        var (otherType, otherSeries) = await AddTypeAndSeriesAsync();
        var since = DateTime.UtcNow;
        // Builds an unsaved document dated day N of March 2025. Only day 1 gets the production
        // destination, so location filters can single it out.
        Document Of(Guid? typeId, Guid? seriesId, int day) => new() { DocumentTypeId = typeId, SeriesId = seriesId, Date = new DateTime(2025, 3, day), DestinationLocationId = day == 1 ? Location.ProductionId : null };
        // Only days 1, 4 and 5 share both the test's type and series. Day 2 has another type and
        // days 3 and 9 another series.
        var day1 = await SaveAsync(Of(type.Id, series.Id, 1));
        await SaveAsync(Of(otherType.Id, series.Id, 2));
        await SaveAsync(Of(type.Id, otherSeries.Id, 3));
        var day4 = await SaveAsync(Of(type.Id, series.Id, 4));
        var day5 = await SaveAsync(Of(type.Id, series.Id, 5));
        var otherSeriesLast = await SaveAsync(Of(type.Id, otherSeries.Id, 9));

        await using var scope = host.Scope();
        var service = BackEndHost.Get<IDocumentService>(scope);
        var (typeId, seriesId) = (type.Id!.Value, series.Id!.Value);

        Assert.Equal(day1.Id, (await service.GetFirstAsync(typeId, seriesId))!.Id);
        Assert.Equal(day5.Id, (await service.GetLastAsync(typeId, seriesId))!.Id);
        // Navigation skips days 2 and 3, which are outside the type and series, so day 4 follows
        // day 1 and precedes day 5.
        Assert.Equal(day4.Id, (await service.GetNextAsync(typeId, seriesId, day1.Id!.Value))!.Id);
        Assert.Equal(day4.Id, (await service.GetPreviousAsync(typeId, seriesId, day5.Id!.Value))!.Id);
        Assert.Null(await service.GetNextAsync(typeId, seriesId, day5.Id!.Value));

        Assert.Equal(new DateTime(2025, 3, 5), await service.GetLastDateAsync(typeId, seriesId));
        // The other series, of the same type, holds days 3 and 9, so its last date is March 9. An
        // unknown type has no documents, giving null.
        Assert.Equal(new DateTime(2025, 3, 9), await service.GetLastDateAsync(typeId, otherSeries.Id));
        Assert.Null(await service.GetLastDateAsync(Guid.NewGuid(), seriesId));

        // GetLastUpdatedAtAsync looks at series only. Day 5 is the last saved in the series, and
        // day 9 the last in the other.
        Assert.Equal(day5.UpdatedAt, await service.GetLastUpdatedAtAsync(seriesId));
        Assert.Equal(otherSeriesLast.UpdatedAt, await service.GetLastUpdatedAtAsync(otherSeries.Id));
        // Filtering by series alone counts days 1, 2, 4 and 5, because day 2 shares the series
        // although its type differs.
        Assert.Equal(4, (await service.GetUpdatedSinceAsync(since, seriesId)).Count);
        Assert.Equal([day1.Id], (await service.GetUpdatedSinceAsync(since, seriesId, Location.ProductionId)).Select(d => d.Id));
        // Nothing was saved after this moment, so the result is empty.
        Assert.Empty(await service.GetUpdatedSinceAsync(DateTime.UtcNow, seriesId));
    }

    [Fact]
    public async Task DocumentLines_AreAddedAndUpdatedOnTheirOwn_AndListedByDocument_WithTheirAllocationsByLine()
    {
        var (type, series) = await AddTypeAndSeriesAsync();
        var document = await SaveAsync(new Document
        {
            DocumentTypeId = type.Id,
            SeriesId = series.Id,
            DocumentLines = [new() { Quantity = 1, DocumentLineAllocations = [new() { Quantity = 1 }, new() { Quantity = 1 }] }],
        });
        await using var scope = host.Scope();
        var lines = BackEndHost.Get<IDocumentLineService>(scope);
        // The unit is read without tracking in the same scope as the line service.
        var unit = await BackEndHost.Get<AppDbContext>(scope).UOM.AsNoTracking().SingleAsync(u => u.Id == UOM.BaseUnitId);

        // The line is added on its own with UOM as a navigation. The check below shows it stored
        // as UOMId.
        var added = (await lines.AddAsync(new DocumentLine { DocumentId = document.Id, UOM = unit, Quantity = 2 }))!;
        added.Quantity = 3;
        await lines.UpdateAsync(added);

        var stored = await lines.GetByDocumentIdAsync(document.Id!.Value);
        Assert.Equal([1m, 3m], stored.Select(l => l.Quantity).Order());
        Assert.Equal(UOM.BaseUnitId, stored.Single(l => l.Id == added.Id).UOMId);
        var allocations = BackEndHost.Get<IDocumentLineAllocationService>(scope);
        // DocumentLines[0] is the line saved with the document; its two allocations are listed by
        // that line's id.
        Assert.Equal(2, (await allocations.GetByDocumentLineIdAsync(document.DocumentLines![0].Id!.Value)).Count);
        Assert.Empty(await allocations.GetByDocumentLineIdAsync(added.Id!.Value));
    }

    [Fact]
    public async Task SetDocumentStatusAsync_WithAnUnknownCode_Throws_AndLeavesTheDocument()
    {
        var (type, series) = await AddTypeAndSeriesAsync();
        // Stored with the confirmed status at ConcurrencyVersion 0, so any write by the failing
        // call would show.
        var document = await SaveAsync(new Document { DocumentTypeId = type.Id, SeriesId = series.Id, DocumentStatusId = ConfirmedId });
        await using var scope = host.Scope();
        var service = BackEndHost.Get<IDocumentService>(scope);

        // On the back end an unknown code throws InvalidOperationException; over the hub the same
        // failure reaches the client as HubException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetDocumentStatusAsync(document.Id!.Value, "no-such-status"));
        var stored = (await service.FindByIdAsync(document.Id!.Value))!;
        // Status and version are as first saved, so the failed call wrote nothing.
        Assert.Equal((ConfirmedId, 0), (stored.DocumentStatusId, stored.ConcurrencyVersion));
    }

    [Fact]
    public async Task SaveDocumentAsync_WhenAnAllocationWriteFails_StoresNothing_NotEvenTheNewLot_AndRaisesNothing()
    {
        var (type, series) = await AddTypeAndSeriesAsync();
        using var created = new RaisedEvents<EntityCreatedEvent<Document>>(host);
        // Used as both the document number and the lot code, so the checks below find only this
        // test's rows.
        var number = Guid.NewGuid().ToString("N");

        // The allocation names a product that does not exist, so its insert breaks the foreign key.
        await Assert.ThrowsAsync<DbUpdateException>(() => SaveAsync(new Document
        {
            DocumentTypeId = type.Id,
            SeriesId = series.Id,
            Number = number,
            DocumentLines = [new() { DocumentLineAllocations = [new() { ProductId = Guid.NewGuid(), Lot = new Lot { Code = number } }] }],
        }));

        await using var scope = host.Scope();
        var db = BackEndHost.Get<AppDbContext>(scope);
        Assert.False(await db.Document.AnyAsync(d => d.Number == number));
        // The new lot is absent as well as the document, so the failing allocation insert undid
        // every write of the save.
        Assert.False(await db.Lot.AnyAsync(l => l.Code == number));
        // No created event is raised for a save that did not complete.
        Assert.Empty(created.Items);
    }
}
