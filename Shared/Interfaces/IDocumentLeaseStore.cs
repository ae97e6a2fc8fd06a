using Shared.Data.Entities;

namespace Shared.Interfaces;

/// <summary>
/// Edit locks on documents: at most one active lease a document, held by one terminal until it
/// expires or is released.
/// </summary>
public interface IDocumentLeaseStore
{
    Task<IReadOnlyCollection<DocumentLease>> GetActiveAsync();
    Task<DocumentLease?> FindByDocumentIdAsync(Guid documentId);

    /// <summary>
    /// Gives a new lease when none is active or the terminal holds it; otherwise the other
    /// terminal's active lease.
    /// </summary>
    Task<DocumentLease> AcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl);

    /// <summary>
    /// Null when the lease is no longer the active one.
    /// </summary>
    Task<DocumentLease?> RenewAsync(DocumentLease documentLease, TimeSpan ttl);

    Task<bool> ReleaseAsync(DocumentLease documentLease);
    Task<DocumentLease> ForceAcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl);
}
