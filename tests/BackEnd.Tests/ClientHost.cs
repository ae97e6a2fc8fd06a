using Microsoft.Extensions.Caching.Memory;
using Shared.Client;

namespace BackEnd.Tests;

/// <summary>
/// The back end as the program starts it, and a client connected to its hub as a client program
/// connects.
/// </summary>
public sealed class ClientHost : IAsyncLifetime
{
    public BackEndHost Server { get; } = new();
    public ApiClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        Client = new ApiClient(Server.Url);
        await Client.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await Server.DisposeAsync();
    }

    public static ServiceCache NewCache() => new(new MemoryCache(new MemoryCacheOptions()));
}
