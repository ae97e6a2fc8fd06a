/*
 * Keeps one lease per document in a dictionary guarded by a single lock, so leases last only as
 * long as the process and every call completes synchronously. Acquire, force-acquire, renew and
 * release each replace or remove the entry for one document. Expired entries are never purged:
 * reads ignore them, and the next acquire overwrites them.
 */
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// The back end's document leases, held in memory: one lease a document, active until it
/// expires. A lease is known by its document, terminal and AcquiredAt, so a renewed lease stays
/// the same lease, and one acquired again is a new one.
/// </summary>
public class DocumentLeaseStore : IDocumentLeaseStore
{
    /// <summary>
    /// Every read and write of _leases holds this lock, because Dictionary does not support
    /// concurrent writers.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly Dictionary<Guid, DocumentLease> _leases = [];

    public Task<IReadOnlyCollection<DocumentLease>> GetActiveAsync()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // The active leases are copied into a new list under the lock, so callers can
            // enumerate it while other calls change the store.
            IReadOnlyCollection<DocumentLease> active = _leases.Values.Where(l => l.ExpiresAt > now).ToList();
            return Task.FromResult(active);
        }
    }

    public Task<DocumentLease?> FindByDocumentIdAsync(Guid documentId)
    {
        lock (_lock)
            return Task.FromResult(FindActive(documentId));
    }

    public Task<DocumentLease> AcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl)
    {
        lock (_lock)
        {
            var active = FindActive(documentId);
            // Another terminal's active lease is returned unchanged, so callers tell success by
            // comparing its TerminalId with their own.
            if (active != null && active.TerminalId != terminalId)
                return Task.FromResult(active);

            // When the same terminal acquires again it gets a new AcquiredAt, so renewing or
            // releasing its earlier lease object then fails.
            return Task.FromResult(Take(documentId, terminalId, ttl));
        }
    }

    public Task<DocumentLease> ForceAcquireAsync(Guid documentId, Guid terminalId, TimeSpan ttl)
    {
        lock (_lock)
            return Task.FromResult(Take(documentId, terminalId, ttl));
    }

    public Task<DocumentLease?> RenewAsync(DocumentLease documentLease, TimeSpan ttl)
    {
        lock (_lock)
        {
            var active = FindActive(documentLease.DocumentId);
            if (active == null || !IsSameLease(active, documentLease))
                return Task.FromResult<DocumentLease?>(null);

            // Expiry is measured from now, not from the old ExpiresAt: with a 30 s ttl, renewing
            // 20 s into a lease makes it end 50 s after it was acquired.
            var renewed = new DocumentLease
            {
                DocumentId = active.DocumentId,
                TerminalId = active.TerminalId,
                AcquiredAt = active.AcquiredAt,
                ExpiresAt = DateTime.UtcNow + ttl,
            };
            _leases[renewed.DocumentId] = renewed;
            return Task.FromResult<DocumentLease?>(renewed);
        }
    }

    public Task<bool> ReleaseAsync(DocumentLease documentLease)
    {
        lock (_lock)
        {
            var active = FindActive(documentLease.DocumentId);
            if (active == null || !IsSameLease(active, documentLease))
                return Task.FromResult(false);

            _leases.Remove(documentLease.DocumentId);
            return Task.FromResult(true);
        }
    }

    private DocumentLease? FindActive(Guid documentId)
    {
        // Expiry is strict, so a lease whose ExpiresAt is not later than now, as one taken with a
        // zero ttl, is already inactive.
        return _leases.TryGetValue(documentId, out var lease) && lease.ExpiresAt > DateTime.UtcNow ? lease : null;
    }

    private DocumentLease Take(Guid documentId, Guid terminalId, TimeSpan ttl)
    {
        var now = DateTime.UtcNow;
        var lease = new DocumentLease { DocumentId = documentId, TerminalId = terminalId, AcquiredAt = now, ExpiresAt = now + ttl };
        _leases[documentId] = lease;
        return lease;
    }

    private static bool IsSameLease(DocumentLease active, DocumentLease documentLease)
    {
        // DocumentId is not compared, because callers look up the active lease by it.
        return active.TerminalId == documentLease.TerminalId && active.AcquiredAt == documentLease.AcquiredAt;
    }
}
