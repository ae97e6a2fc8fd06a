/*
 * Exposes the hub proxy that ApiClient builds over its connection.
 */
namespace Shared.Client.Interfaces;

public interface IApiClient
{
    IAppHub Hub { get; }
}
