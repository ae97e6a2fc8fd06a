/*
 * Drives the document, line and allocation services from the client side, each call going through
 * host.Client, the ApiClient connected to the back end's hub. Type and series rows are written
 * directly into the back end's AppDbContext through a server scope. Documents are then saved,
 * looked up, searched, counted, navigated, paged, given a status and synced over that connection.
 * Create and update events raised by ApiDocumentService land in this instance's EntityEventStore,
 * which RaisedEvents listens to for the length of a test. A Guid tag and a fresh type and series
 * per test keep each test's documents apart on the shared fixture.
 */
using Microsoft.AspNetCore.SignalR;
using Shared.Client.Services;
using Shared.Data.Common;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events;

namespace BackEnd.Tests;

public class ClientDocumentTests(ClientHost host) : IClassFixture<ClientHost>
{
    /// <summary>
    /// The id the back end is expected to give the status whose code is "confirmed"; status changes
    /// by that code are checked against it.
    /// </summary>
    private static readonly Guid ConfirmedId = new("0a110000-0000-0000-0000-000000000110");

    /// <summary>
    /// Shared by every ApiDocumentService that Service builds, so RaisedEvents on it sees events
    /// from any of them. xUnit builds a new instance per test, so each test starts with an empty
    /// store.
    /// </summary>
    private readonly EntityEventStore _events = new();

    private ApiDocumentService Service => new(host.Client, _events);

    /// <summary>
    /// Inserts a new type and series directly in the database, not over the hub, and returns the
    /// keys SaveChangesAsync has set. Each call makes new rows, so counts, dates and navigation by
    /// type and series see only the calling test's documents.
    /// </summary>
    private async Task<(Guid TypeId, Guid SeriesId)> AddTypeAndSeriesAsync()
    {
        await using var scope = host.Server.Scope();
        var db = BackEndHost.Get<AppDbContext>(scope);
        var (type, series) = (new DocumentType { Code = "GR" }, new Series { Code = "2025" });
        db.AddRange(type, series);
        await db.SaveChangesAsync();
        return (type.Id!.Value, series.Id!.Value);
    }

    [Fact]
    public async Task Documents_AreSavedFoundListedPagedNavigatedSetToAStatusAndSyncedThroughTheHub()
    {
        var (typeId, seriesId) = await AddTypeAndSeriesAsync();
        using var created = new RaisedEvents<EntityCreatedEvent<Document>>(_events);
        using var updated = new RaisedEvents<EntityUpdatedEvent<Document>>(_events);
        var service = Service;
        // The "N" format gives 32 hex digits with no dashes, used in numbers and the barcode so a
        // search for tag matches only this test's rows. since is taken before the first save, so
        // every document saved below counts as updated since it.
        var (tag, since) = (Guid.NewGuid().ToString("N"), DateTime.UtcNow);

        // One call stores the document, its line, the allocation and a new lot that has no id yet;
        // the lot comes back linked through LotId.
        var first = await service.SaveDocumentAsync(new Document
        {
            DocumentTypeId = typeId, SeriesId = seriesId, Number = $"{tag}-1", Barcode = $"B{tag}", Date = new DateTime(2025, 1, 1), DestinationLocationId = Location.ProductionId,
            DocumentLines = [new() { UOMId = UOM.BaseUnitId, Quantity = 10, DocumentLineAllocations = [new() { Quantity = 10, Lot = new Lot { Code = tag, LotTypeId = LotType.RawEggId } }] }],
        });
        var line = Assert.Single(first.DocumentLines!);
        Assert.NotNull(Assert.Single(line.DocumentLineAllocations!).LotId);
        // An allocation added to the returned graph is stored by saving the whole document again.
        // That second save is an update, which is why created holds two events and updated exactly
        // one.
        line.DocumentLineAllocations!.Add(new() { Quantity = 2 });
        first = await service.SaveDocumentAsync(first);
        Assert.Equal(2, Assert.Single(first.DocumentLines!).DocumentLineAllocations!.Count);
        var related = await service.SaveDocumentAsync(new Document { DocumentTypeId = typeId, SeriesId = seriesId, Number = $"{tag}-2", Date = new DateTime(2025, 1, 2), RelatedDocumentId = first.Id });
        Assert.Equal([first.Id, related.Id], created.Items.Select(e => e.Entity.Id));
        Assert.Equal(first.Id, Assert.Single(updated.Items).Entity.Id);

        var firstId = first.Id!.Value;
        Assert.Equal($"{tag}-1", (await service.FindByIdAsync(firstId))!.Number);
        Assert.Equal(firstId, (await service.FindByBarcodeAsync($"B{tag}"))!.Id);
        Assert.Equal(related.Id, (await service.FindByRelatedDocumentIdAsync(firstId))!.Id);
        // Returns the document itself followed by the one that points back to it through
        // RelatedDocumentId.
        Assert.Equal([first.Id, related.Id], (await service.GetDocumentWithRelatedList(firstId)).Select(d => d.Id));
        Assert.Equal([first.Id, related.Id], (await service.GetAllAsync(tag)).Select(d => d.Id));
        Assert.Equal([related.Id], (await service.GetAllAsync(null, new DocumentFilter { RelatedDocumentId = firstId })).Select(d => d.Id));
        Assert.Equal(2, await service.GetCountAsync(new DocumentFilter { SeriesId = seriesId }));
        Assert.Equal(new DateTime(2025, 1, 2), await service.GetLastDateAsync(typeId, seriesId));
        // Without a location, the last update in the series is related's, saved last. Only first
        // has the production destination, so filtering by it gives first's UpdatedAt and, on the
        // next line, only first as updated since.
        Assert.Equal(related.UpdatedAt, await service.GetLastUpdatedAtAsync(seriesId));
        Assert.Equal(first.UpdatedAt, await service.GetLastUpdatedAtAsync(seriesId, Location.ProductionId));
        Assert.Equal([first.Id], (await service.GetUpdatedSinceAsync(since, seriesId, Location.ProductionId)).Select(d => d.Id));

        // In the default order first comes before related. Sorting by Number descending ("tag-2"
        // before "tag-1") flips it, so first and last, and next and previous, swap below.
        Assert.Equal(first.Id, (await service.GetFirstAsync(typeId, seriesId))!.Id);
        Assert.Equal(related.Id, (await service.GetLastAsync(typeId, seriesId))!.Id);
        Assert.Equal(related.Id, (await service.GetNextAsync(typeId, seriesId, firstId))!.Id);
        Assert.Equal(first.Id, (await service.GetPreviousAsync(typeId, seriesId, related.Id!.Value))!.Id);
        List<OrderCriterion<Document>> byNumberDesc = [new(d => d.Number!, SortDirection.Desc)];
        Assert.Equal(related.Id, (await service.GetFirstAsync(typeId, seriesId, byNumberDesc))!.Id);
        Assert.Equal(first.Id, (await service.GetLastAsync(typeId, seriesId, byNumberDesc))!.Id);
        Assert.Equal(first.Id, (await service.GetNextAsync(typeId, seriesId, related.Id!.Value, byNumberDesc))!.Id);
        Assert.Equal(related.Id, (await service.GetPreviousAsync(typeId, seriesId, firstId, byNumberDesc))!.Id);
        // Arguments are page number, then page size. Page 2 of size 1 over the two tagged
        // documents holds only related, while TotalCount still counts both.
        var page = await service.GetPaginatedAsync(2, 1, tag);
        Assert.Equal((2, related.Id), (page.TotalCount, Assert.Single(page.Items).Id));
        var ofSeries = await service.GetPaginatedOfTypeAndSeriesAsync(typeId, seriesId, 1, 1);
        Assert.Equal((2, first.Id), (ofSeries.TotalCount, Assert.Single(ofSeries.Items).Id));

        Assert.Equal(ConfirmedId, (await service.SetDocumentStatusAsync(firstId, "confirmed")).DocumentStatusId);
        // Read from the end of the list, because the earlier resave already put one update event
        // there.
        Assert.Equal(ConfirmedId, updated.Items[^1].Entity.DocumentStatusId);

        // The id is chosen here, and SyncManyAsync stores the row under it, so FindByIdAsync with
        // that id finds it.
        var synced = new Document { Id = Guid.NewGuid(), DocumentTypeId = typeId, SeriesId = seriesId, Number = $"{tag}-3" };
        await service.SyncManyAsync([synced]);
        Assert.Equal($"{tag}-3", (await service.FindByIdAsync(synced.Id.Value))!.Number);
    }

    [Fact]
    public async Task DocumentLines_AreAddedUpdatedAndListedThroughTheHub_AndTheirAllocationsByLine()
    {
        var (typeId, seriesId) = await AddTypeAndSeriesAsync();
        var document = await Service.SaveDocumentAsync(new Document
        {
            DocumentTypeId = typeId, SeriesId = seriesId,
            DocumentLines = [new() { Quantity = 1, DocumentLineAllocations = [new() { Quantity = 1 }, new() { Quantity = 1 }] }],
        });
        // The line and allocation services take only the client, with no event store.
        var lines = new ApiDocumentLineService(host.Client);

        var added = (await lines.AddAsync(new DocumentLine { DocumentId = document.Id, UOMId = UOM.BaseUnitId, Quantity = 2 }))!;
        added.Quantity = 3;
        await lines.UpdateAsync(added);

        // Quantities are decimals. Order() is applied because the test relies on no particular
        // order from the back end.
        Assert.Equal([1m, 3m], (await lines.GetByDocumentIdAsync(document.Id!.Value)).Select(l => l.Quantity).Order());
        var allocations = new ApiDocumentLineAllocationService(host.Client);
        // The first line comes from the graph saved with the document and keeps its two
        // allocations; the line added on its own has none.
        Assert.Equal(2, (await allocations.GetByDocumentLineIdAsync(document.DocumentLines![0].Id!.Value)).Count);
        Assert.Empty(await allocations.GetByDocumentLineIdAsync(added.Id!.Value));
    }

    [Fact]
    public async Task SetDocumentStatusAsync_WithAnUnknownCode_FailsOnTheClient_RaisesNothing_AndLeavesTheDocument()
    {
        var (typeId, seriesId) = await AddTypeAndSeriesAsync();
        var document = await Service.SaveDocumentAsync(new Document { DocumentTypeId = typeId, SeriesId = seriesId });
        using var updated = new RaisedEvents<EntityUpdatedEvent<Document>>(_events);

        // The back end rejects the unknown code, and the failure reaches the client as a SignalR
        // HubException.
        await Assert.ThrowsAsync<HubException>(() => Service.SetDocumentStatusAsync(document.Id!.Value, "no-such-status"));
        Assert.Empty(updated.Items);
        // The document was saved with no status and still has none.
        Assert.Null((await Service.FindByIdAsync(document.Id!.Value))!.DocumentStatusId);
    }

    [Fact]
    public async Task SaveDocumentAsync_OfADocumentPastSignalRsDefaultMessageSize_ReachesTheBackEnd()
    {
        var (typeId, seriesId) = await AddTypeAndSeriesAsync();
        // Sixty lines, each with one allocation, make the payload the test name describes as past
        // SignalR's default message size. The test passes only if the hub accepts the message and
        // stores all sixty lines.
        var lines = Enumerable.Range(1, 60).Select(i => new DocumentLine { Quantity = i, DocumentLineAllocations = [new() { Quantity = i }] }).ToList();

        var saved = await Service.SaveDocumentAsync(new Document { DocumentTypeId = typeId, SeriesId = seriesId, DocumentLines = lines });

        Assert.Equal(60, saved.DocumentLines!.Count);
    }
}
