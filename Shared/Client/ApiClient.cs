/*
 * Opens a SignalR connection to the back end with HubJson's options and exposes a DispatchProxy as
 * IAppHub, so each interface call becomes a hub invocation of the same name; StartAsync must
 * complete first, since SignalR refuses invocations on a connection that is not connected.
 */
using System.Reflection;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;

namespace Shared.Client;

/// <summary>
/// A connection to the back end's hub at url + "/hub"; Hub calls the hub method of the same name.
/// </summary>
public class ApiClient : IApiClient, IAsyncDisposable
{
    private readonly HubConnection _connection;

    public ApiClient(string url)
    {
        // TrimEnd keeps a trailing slash from doubling: a url ending in "/" still gets a single
        // "/hub".
        _connection = new HubConnectionBuilder()
            .WithUrl(url.TrimEnd('/') + "/hub")
            .AddJsonProtocol(o => HubJson.Configure(o.PayloadSerializerOptions))
            .Build();
        Hub = HubProxy.Create(_connection);
    }

    public IAppHub Hub { get; }

    public Task StartAsync(CancellationToken cancellationToken = default) => _connection.StartAsync(cancellationToken);

    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    private class HubProxy : DispatchProxy
    {
        private static readonly MethodInfo ResultOfMethod = typeof(HubProxy).GetMethod(nameof(ResultOf), BindingFlags.NonPublic | BindingFlags.Static)!;

        private HubConnection _connection = null!;

        public static IAppHub Create(HubConnection connection)
        {
            // DispatchProxy builds the instance through a parameterless constructor, so the
            // connection is set afterwards.
            var hub = Create<IAppHub, HubProxy>();
            ((HubProxy)hub)._connection = connection;
            return hub;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var returnType = targetMethod!.ReturnType;
            // For Task<bool>, the result type is bool, the invocation is made for bool and
            // ResultOf<bool> casts it; a plain Task asks for object and is returned as is.
            var resultType = returnType.IsGenericType ? returnType.GetGenericArguments()[0] : typeof(object);
            var call = _connection.InvokeCoreAsync(targetMethod.Name, resultType, args ?? []);
            return returnType.IsGenericType ? ResultOfMethod.MakeGenericMethod(resultType).Invoke(null, [call]) : call;
        }

        private static async Task<T> ResultOf<T>(Task<object?> call) => (T)(await call)!;
    }
}
