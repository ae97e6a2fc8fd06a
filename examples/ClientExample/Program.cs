// The client library against a running back end: dotnet run --project examples/ClientExample -- http://127.0.0.1:5000
using Microsoft.Extensions.Caching.Memory;
using Shared.Client;
using Shared.Client.Services;
using Shared.Data.Entities;
using Shared.Events;

// Exits with code 1 unless exactly one argument, the back end address, is given.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: ClientExample <back end address, e.g. http://127.0.0.1:5000>");
    return 1;
}

// await using disposes the client asynchronously when the top-level statements return 0.
await using var client = new ApiClient(args[0]);
await client.StartAsync();
// Shared by the services that raise events. Nothing subscribes here, so each raise runs no
// handler.
var events = new EntityEventStore();
// Handed only to the status service, whose second GetAllAsync the output reports as answered from
// this cache.
var cache = new ServiceCache(new MemoryCache(new MemoryCacheOptions()));

var customers = new ApiCustomerService(client, events);
var alfa = await customers.AddAsync(new Customer { Code = "C1", VatNumber = "PT501", Name = "Alfa", Active = true });
var beta = await customers.AddAsync(new Customer { Code = "C2", VatNumber = "PT502", Name = "Beta", Active = true });
Console.WriteLine($"Added customers {alfa.Code} {alfa.Name} ({alfa.Id}) and {beta.Code} {beta.Name} ({beta.Id})");

var found = await customers.FindByCodeAsync("C2");
Console.WriteLine($"Found by code C2: {found?.Name} ({found?.Id})");

var page = await customers.GetPaginatedAsync(1, 10);
// TotalCount counts all stored customers, while Items holds at most one page of 10.
Console.WriteLine($"Page 1 of customers: {page.Items.Count} of {page.TotalCount}: {string.Join(", ", page.Items.Select(c => c.Code))}");

var statuses = new ApiDocumentStatusService(client, cache);
Console.WriteLine($"Document statuses: {string.Join(", ", (await statuses.GetAllAsync()).Select(s => s.Code))}");
Console.WriteLine($"Document statuses again, from the cache: {(await statuses.GetAllAsync()).Count}");

// Id is read with the null-forgiving operator because the saved document comes back with its id
// set.
var document = await new ApiDocumentService(client, events).SaveDocumentAsync(new Document { Number = "EX 1", Date = DateTime.Today });
var leases = new ApiDocumentLeaseStore(client, events);
// A new document has no active lease, so AcquireAsync gives a fresh five-minute lease to this
// random terminal.
var lease = await leases.AcquireAsync(document.Id!.Value, Guid.NewGuid(), TimeSpan.FromMinutes(5));
Console.WriteLine($"Lease on document {document.Number} ({lease.DocumentId}) for terminal {lease.TerminalId} until {lease.ExpiresAt:u}");
// Releases the lease instead of letting it expire, and prints whether the release succeeded.
Console.WriteLine($"Lease released: {await leases.ReleaseAsync(lease)}");
return 0;
