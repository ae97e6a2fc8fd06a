/*
 * Exercises the back end's IDocumentLeaseStore, resolved from host.App.Services on each access.
 * Each test uses new document and terminal Guids, so leases from other tests never interfere. The
 * rules checked are these. A document has one holder, and another terminal asking for it gets the
 * holder's lease back. Renewing keeps AcquiredAt and moves ExpiresAt. Releasing removes the lease.
 * Forcing replaces it. A lease instance that has been replaced, released or has expired can no
 * longer be renewed or released.
 */
using Shared.Interfaces;

namespace BackEnd.Tests;

public class DocumentLeaseStoreTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Resolved from the app's root provider, not a scope, on every use of Store.
    /// </summary>
    private IDocumentLeaseStore Store => host.App.Services.GetRequiredService<IDocumentLeaseStore>();

    [Fact]
    public async Task Leases_AreAcquiredRefusedRenewedReleasedAndForced()
    {
        var (document, terminalA, terminalB) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

        var lease = await Store.AcquireAsync(document, terminalA, Minute);
        Assert.Equal((document, terminalA), (lease.DocumentId, lease.TerminalId));
        // ExpiresAt is set exactly the requested duration after AcquiredAt.
        Assert.Equal(Minute, lease.ExpiresAt - lease.AcquiredAt);

        // Another terminal gets the holder's lease back, unchanged.
        var refused = await Store.AcquireAsync(document, terminalB, Minute);
        Assert.Equal((terminalA, lease.AcquiredAt, lease.ExpiresAt), (refused.TerminalId, refused.AcquiredAt, refused.ExpiresAt));

        var renewed = (await Store.RenewAsync(lease, 2 * Minute))!;
        Assert.Equal(lease.AcquiredAt, renewed.AcquiredAt);
        // Renewal for two minutes pushes ExpiresAt past the first expiry, and the stored lease
        // shows the new value.
        Assert.True(renewed.ExpiresAt > lease.ExpiresAt);
        Assert.Equal(renewed.ExpiresAt, (await Store.FindByDocumentIdAsync(document))!.ExpiresAt);
        Assert.Contains(await Store.GetActiveAsync(), l => l.DocumentId == document);

        Assert.True(await Store.ReleaseAsync(renewed));
        Assert.Null(await Store.FindByDocumentIdAsync(document));
        // A second release of the same lease finds nothing to remove and returns false.
        Assert.False(await Store.ReleaseAsync(renewed));

        var held = await Store.AcquireAsync(document, terminalA, Minute);
        var forced = await Store.ForceAcquireAsync(document, terminalB, Minute);
        Assert.Equal(terminalB, (await Store.FindByDocumentIdAsync(document))!.TerminalId);
        // held was replaced by the forced lease, so renewing or releasing it fails, and the stored
        // lease stays the forced one.
        Assert.Null(await Store.RenewAsync(held, Minute));
        Assert.False(await Store.ReleaseAsync(held));
        Assert.Equal(forced.AcquiredAt, (await Store.FindByDocumentIdAsync(document))!.AcquiredAt);
    }

    [Fact]
    public async Task AcquireAsync_ByTheHolder_GivesANewLease_AndTheOldOneIsNoLongerActive()
    {
        var (document, terminal) = (Guid.NewGuid(), Guid.NewGuid());
        var first = await Store.AcquireAsync(document, terminal, Minute);
        // The pause makes the second acquisition's AcquiredAt strictly later than the first.
        await Task.Delay(5);

        var second = await Store.AcquireAsync(document, terminal, Minute);

        Assert.True(second.AcquiredAt > first.AcquiredAt);
        // Re-acquiring by the holder supersedes the first lease, so only the second can be
        // renewed.
        Assert.Null(await Store.RenewAsync(first, Minute));
        Assert.NotNull(await Store.RenewAsync(second, Minute));
    }

    [Fact]
    public async Task AnExpiredLease_IsNotActive_CannotBeRenewed_AndLetsAnotherTerminalAcquire()
    {
        var (document, terminalA, terminalB) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // A 50 ms lease, then a 150 ms wait, leaves it well past ExpiresAt.
        var lease = await Store.AcquireAsync(document, terminalA, TimeSpan.FromMilliseconds(50));
        await Task.Delay(150);

        Assert.Null(await Store.FindByDocumentIdAsync(document));
        Assert.DoesNotContain(await Store.GetActiveAsync(), l => l.DocumentId == document);
        Assert.Null(await Store.RenewAsync(lease, Minute));
        // With the lease expired, another terminal gets a lease of its own rather than the old
        // holder's.
        Assert.Equal(terminalB, (await Store.AcquireAsync(document, terminalB, Minute)).TerminalId);
    }
}
