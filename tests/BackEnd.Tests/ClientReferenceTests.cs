/*
 * Checks the cached reference services, the lease store and the diagnostics service as a client
 * program uses them, all through the ClientHost connection. Seed rows are written directly into
 * AppDbContext through a server scope, then read back over the hub. The status, type and mapping
 * services take a ServiceCache: a read it can answer makes no hub call. Rows added afterwards
 * therefore stay unseen until another key or another cache is used. The lease store and the
 * diagnostics service each get their own EntityEventStore.
 */
using Microsoft.Extensions.Logging;
using Shared.Client.Services;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Events;

namespace BackEnd.Tests;

/// <summary>
/// Statuses, types, mappings, leases and diagnostics through the client services.
/// </summary>
public class ClientReferenceTests(ClientHost host) : IClassFixture<ClientHost>
{
    /// <summary>
    /// The id the back end is expected to give the status whose code is "confirmed".
    /// </summary>
    private static readonly Guid ConfirmedId = new("0a110000-0000-0000-0000-000000000110");
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    [Fact]
    public async Task StatusesTypesAndMappings_AreListedAndFoundThroughTheHub()
    {
        // Taken before seeding. The test expects the type and mapping added here to be the only
        // rows of their kind updated since it.
        var since = DateTime.UtcNow;
        var order = new DocumentType { Code = "ORD" };
        DocumentTypeDocumentStatusMapping mapping;
        await using (var seed = host.Server.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(seed);
            db.Add(order);
            await db.SaveChangesAsync();
            // The mapping needs order.Id, which exists only after the first SaveChangesAsync, so
            // it is added in a second save.
            mapping = new() { DocumentTypeId = order.Id, DocumentStatusId = ConfirmedId, AllowEdit = true };
            db.Add(mapping);
            await db.SaveChangesAsync();
        }
        // One cache is shared by the three services built below.
        var cache = ClientHost.NewCache();

        var statuses = new ApiDocumentStatusService(host.Client, cache);
        Assert.Contains(await statuses.GetAllAsync(), s => s.Id == ConfirmedId);
        Assert.Equal(ConfirmedId, (await statuses.FindByCodeAsync("confirmed"))!.Id);

        var types = new ApiDocumentTypeService(host.Client, cache);
        Assert.Contains(await types.GetAllAsync(), t => t.Id == order.Id);
        // Lists only the type seeded after since.
        Assert.Equal([order.Id], (await types.GetUpdatedSinceAsync(since)).Select(t => t.Id));

        var mappings = new ApiDocumentTypeDocumentStatusMappingService(host.Client, cache);
        Assert.Contains(await mappings.GetAllAsync(), m => m.Id == mapping.Id);
        Assert.True(Assert.Single(await mappings.GetByDocumentTypeIdAsync(order.Id!.Value)).AllowEdit);
        Assert.Equal(order.Id, (await mappings.FindByIdAsync(mapping.Id!.Value))!.DocumentTypeId);
        Assert.Equal([mapping.Id], (await mappings.GetUpdatedSinceAsync(since)).Select(m => m.Id));
    }

    [Fact]
    public async Task ASecondReadOfACachedList_MakesNoHubCall()
    {
        // A fresh cache, which the first GetAllAsync fills from the hub.
        var statuses = new ApiDocumentStatusService(host.Client, ClientHost.NewCache());
        var count = (await statuses.GetAllAsync()).Count;
        // A code unique to this run, so only this test's insert can match it.
        var code = $"cached-{Guid.NewGuid():N}";
        await using (var scope = host.Server.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(scope);
            db.Add(new DocumentStatus { Code = code });
            await db.SaveChangesAsync();
        }

        // The count is unchanged because the list comes from the cache. FindByCodeAsync also
        // misses the new code, so it is answered without the hub too.
        Assert.Equal(count, (await statuses.GetAllAsync()).Count);
        Assert.Null(await statuses.FindByCodeAsync(code));
        // Another key (deleted rows too) and another cache each ask the hub.
        Assert.Equal(count + 1, (await statuses.GetAllAsync(includeDeleted: true)).Count);
        // A separate cache has no entry yet, so it asks the hub and finds the new status.
        Assert.NotNull(await new ApiDocumentStatusService(host.Client, ClientHost.NewCache()).FindByCodeAsync(code));
    }

    [Fact]
    public async Task Leases_AreAcquiredRefusedRenewedReleasedAndForcedThroughTheHub()
    {
        var store = new ApiDocumentLeaseStore(host.Client, new EntityEventStore());
        var (document, terminalA, terminalB) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

        var lease = await store.AcquireAsync(document, terminalA, Minute);
        // The duration survives the trip over the wire: ExpiresAt minus AcquiredAt is exactly the
        // minute asked for.
        Assert.Equal((document, terminalA, Minute), (lease.DocumentId, lease.TerminalId, lease.ExpiresAt - lease.AcquiredAt));
        // A second terminal asking for a held document gets back the holder's lease, not its own.
        Assert.Equal(terminalA, (await store.AcquireAsync(document, terminalB, Minute)).TerminalId);

        // The lease that came over the wire is still known as the active one.
        var renewed = (await store.RenewAsync(lease, 2 * Minute))!;
        Assert.Equal(renewed.ExpiresAt, (await store.FindByDocumentIdAsync(document))!.ExpiresAt);
        Assert.Contains(await store.GetActiveAsync(), l => l.DocumentId == document);
        Assert.True(await store.ReleaseAsync(renewed));
        Assert.Null(await store.FindByDocumentIdAsync(document));

        await store.AcquireAsync(document, terminalA, Minute);
        // ForceAcquireAsync takes the document from terminal A while A still holds it.
        Assert.Equal(terminalB, (await store.ForceAcquireAsync(document, terminalB, Minute)).TerminalId);
        Assert.Equal(terminalB, (await store.FindByDocumentIdAsync(document))!.TerminalId);
    }

    [Fact]
    public async Task APerfTraceSentByTheClient_IsWrittenToTheBackEndsLog()
    {
        // The capture is added as a provider to the server app's logger factory, so it receives
        // messages logged after this point.
        var log = new ReferenceServiceTests.LogCapture();
        host.Server.App.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);

        await new ApiDiagnosticsService(host.Client, new EntityEventStore())
            .LogPerfTraceAsync(new() { Name = "OpenDocument", TotalMilliseconds = 12, Steps = [new("load", 5)] });

        // Exactly one captured message names the trace, and it writes its step as "load 5 ms".
        Assert.Contains("load 5 ms", Assert.Single(log.Messages, m => m.Contains("OpenDocument")));
    }
}
