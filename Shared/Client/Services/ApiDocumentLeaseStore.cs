/*
 * Manages document leases through the API client's hub: it lists active leases, finds the lease
 * for a document, and acquires, renews, releases or force-acquires a lease. Each method forwards
 * its arguments unchanged and returns whatever the hub returns. That includes the lease object a
 * caller must keep to pass back to RenewAsync and ReleaseAsync.
 */
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Client.Services;

public class ApiDocumentLeaseStore : IDocumentLeaseStore
{
    private readonly IApiClient _apiClient;
    private readonly IEntityEventStore _entityEventStore;

    public ApiDocumentLeaseStore(IApiClient apiClient, IEntityEventStore entityEventStore)
    {
        _apiClient = apiClient;
        _entityEventStore = entityEventStore;
    }

    public async Task<IReadOnlyCollection<DocumentLease>> GetActiveAsync()
    {
        return await _apiClient.Hub.DocumentLease_GetActiveAsync();
    }

    public async Task<DocumentLease> FindByDocumentIdAsync(Guid documentId)
    {
        return await _apiClient.Hub.DocumentLease_FindByDocumentIdAsync(documentId);
    }

    /// <summary>
    /// The document, the requesting terminal and the time-to-live all go to the hub, which decides
    /// the result.
    /// </summary>
    public async Task<DocumentLease> AcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl)
    {
        return await _apiClient.Hub.DocumentLease_AcquireAsync(documentId, terminalId, ttl);
    }

    /// <summary>
    /// Takes the lease object from an earlier acquire or renew, not just the document id, together
    /// with a new time-to-live.
    /// </summary>
    public async Task<DocumentLease> RenewAsync(DocumentLease documentLease, TimeSpan ttl)
    {
        return await _apiClient.Hub.DocumentLease_RenewAsync(documentLease, ttl);
    }

    public async Task<bool> ReleaseAsync(DocumentLease documentLease)
    {
        return await _apiClient.Hub.DocumentLease_ReleaseAsync(documentLease);
    }

    /// <summary>
    /// Takes the same arguments as AcquireAsync but calls a separate hub method.
    /// </summary>
    public async Task<DocumentLease> ForceAcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl)
    {
        return await _apiClient.Hub.DocumentLease_ForceAcquireAsync(documentId, terminalId, ttl);
    }
}
