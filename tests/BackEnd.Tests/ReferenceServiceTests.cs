/*
 * Checks the reference-data services and the diagnostics logging through scopes of a shared
 * BackEndHost. The first test seeds two document types and their status mappings with AppDbContext
 * in one scope. It then reads them back through the status, type and mapping services in a fresh
 * scope. The second test adds a capturing log provider to the app's logger factory and checks that
 * one perf trace ends up as a single log line.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Shared.Common.Diagnostics;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace BackEnd.Tests;

public class ReferenceServiceTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    /// <summary>
    /// A status id that this test never adds; the lookup by code "confirmed" must find it already
    /// present.
    /// </summary>
    private static readonly Guid ConfirmedId = new("0a110000-0000-0000-0000-000000000110");

    [Fact]
    public async Task Statuses_AreFoundByCode_TypesAndMappingsAreListed()
    {
        // Taken before seeding, so the updated-since queries can only return rows this test adds.
        var since = DateTime.UtcNow;
        var (order, delivery) = (new DocumentType { Code = "ORD" }, new DocumentType { Code = "DLV" });
        DocumentTypeDocumentStatusMapping orderConfirmed, deliveryConfirmed;
        // The types are saved first so their generated Ids exist before the mappings that point at
        // them are built and saved in a second call.
        await using (var seed = host.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(seed);
            db.AddRange(order, delivery);
            await db.SaveChangesAsync();
            orderConfirmed = new() { DocumentTypeId = order.Id, DocumentStatusId = ConfirmedId, AllowEdit = true };
            deliveryConfirmed = new() { DocumentTypeId = delivery.Id, DocumentStatusId = ConfirmedId };
            db.AddRange(orderConfirmed, deliveryConfirmed);
            await db.SaveChangesAsync();
        }

        // A fresh scope, so the services read committed rows rather than entities the seeding
        // context still tracks.
        await using var scope = host.Scope();
        var statuses = BackEndHost.Get<IDocumentStatusService>(scope);
        Assert.Equal(ConfirmedId, (await statuses.FindByCodeAsync("confirmed"))!.Id);
        // The code lookup is case-sensitive: "confirmed" finds the status, but "Confirmed" finds
        // nothing.
        Assert.Null(await statuses.FindByCodeAsync("Confirmed"));
        Assert.Contains(await statuses.GetAllAsync(), s => s.Id == ConfirmedId);

        var types = BackEndHost.Get<IDocumentTypeService>(scope);
        // With strict equivalence, exactly ORD and DLV must come back, in any order.
        Assert.Equivalent(new[] { "ORD", "DLV" }, (await types.GetUpdatedSinceAsync(since)).Select(t => t.Code), strict: true);
        Assert.Equal(2, (await types.GetAllAsync()).Count(t => t.Id == order.Id || t.Id == delivery.Id));

        var mappings = BackEndHost.Get<IDocumentTypeDocumentStatusMappingService>(scope);
        // The order type has exactly one mapping, and it is the one seeded with AllowEdit set.
        Assert.True(Assert.Single(await mappings.GetByDocumentTypeIdAsync(order.Id!.Value)).AllowEdit);
        Assert.Equal(delivery.Id, (await mappings.FindByIdAsync(deliveryConfirmed.Id!.Value))!.DocumentTypeId);
        Assert.Equal(2, (await mappings.GetUpdatedSinceAsync(since)).Count);
        Assert.Contains(await mappings.GetAllAsync(), m => m.Id == orderConfirmed.Id);
    }

    [Fact]
    public async Task LogPerfTraceAsync_WritesTheTraceWithItsStepsToTheLog()
    {
        var log = new LogCapture();
        host.App.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        var trace = new PerfTrace.PerfTraceResult { Name = "OpenDocument", TotalMilliseconds = 12, Steps = [new("load", 5), new("render", 7)] };

        await using var scope = host.Scope();
        await BackEndHost.Get<IDiagnosticsService>(scope).LogPerfTraceAsync(trace);

        // Exactly one message names the trace, and that same message must carry both step names.
        var line = Assert.Single(log.Messages, m => m.Contains("OpenDocument"));
        Assert.Contains("load", line);
        Assert.Contains("render", line);
    }

    /// <summary>
    /// Serves as both provider and logger. CreateLogger hands back itself, so messages from every
    /// category land in one queue. IsEnabled is true for every level, and each call stores the text
    /// that the formatter renders.
    /// </summary>
    internal sealed class LogCapture : ILoggerProvider, ILogger
    {
        public ConcurrentQueue<string> Messages { get; } = new();

        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Messages.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
