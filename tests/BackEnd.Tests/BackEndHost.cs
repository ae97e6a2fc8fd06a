using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

/// <summary>
/// The back end as the program starts it, on a temporary database and a free loopback port.
/// </summary>
public sealed class BackEndHost : IAsyncLifetime
{
    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"backend-test-{Guid.NewGuid():N}.db");
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    public WebApplication App { get; private set; } = null!;

    public string ConnectionString => $"Data Source={DatabasePath};Pooling=False";

    public async Task InitializeAsync()
    {
        App = BackEndApp.Create([], ConnectionString, Url);
        await App.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        File.Delete(DatabasePath);
    }

    /// <summary>
    /// A scope of the program's container, as one request would have it.
    /// </summary>
    public AsyncServiceScope Scope() => App.Services.CreateAsyncScope();

    public static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
