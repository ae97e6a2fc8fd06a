/*
 * Checks ITerminalTemplateService.SaveAsync against the database and the entity event store.
 * Screens are first saved in their own scope, and their ids are read back from fresh scopes, so
 * each check sees only committed rows. RaisedEvents subscribers are created before any save, so
 * they catch its created and updated events. The first test adds a template and then saves it
 * again with a different set of screens. The second test makes one screen row break its foreign
 * key, then checks that neither the template nor its valid screen row was stored and that no
 * created event was raised.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Events;
using Shared.Interfaces;

namespace BackEnd.Tests;

public class TerminalTemplateServiceTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    /// <summary>
    /// Saves count screens in a scope of their own and returns their generated ids in creation
    /// order.
    /// </summary>
    private async Task<Guid[]> AddScreensAsync(int count)
    {
        await using var scope = host.Scope();
        var db = BackEndHost.Get<AppDbContext>(scope);
        var screens = Enumerable.Range(0, count).Select(i => new TerminalScreen { Name = $"Screen {i}" }).ToList();
        db.TerminalScreen.AddRange(screens);
        await db.SaveChangesAsync();
        return screens.Select(s => s.Id!.Value).ToArray();
    }

    /// <summary>
    /// Reads the screen ids stored for a template in a fresh scope, so only committed rows are
    /// seen.
    /// </summary>
    private async Task<List<Guid?>> StoredScreenIdsAsync(Guid templateId)
    {
        await using var scope = host.Scope();
        return await BackEndHost.Get<AppDbContext>(scope).TerminalTemplateScreen
            .Where(s => s.TerminalTemplateId == templateId).Select(s => s.TerminalScreenId).ToListAsync();
    }

    [Fact]
    public async Task SaveAsync_AddsATemplateWithItsScreens_ThenKeepsExactlyTheScreensOfTheNextSave()
    {
        var screens = await AddScreensAsync(4);
        using var created = new RaisedEvents<EntityCreatedEvent<TerminalTemplate>>(host);
        using var updated = new RaisedEvents<EntityUpdatedEvent<TerminalTemplate>>(host);

        TerminalTemplate template;
        await using (var scope = host.Scope())
        {
            template = await BackEndHost.Get<ITerminalTemplateService>(scope).SaveAsync(new TerminalTemplate
            {
                Name = "Grading line",
                // One screen names its TerminalScreen by navigation only; the save keeps its id.
                TerminalTemplateScreens = [new() { TerminalScreenId = screens[0] }, new() { TerminalScreen = new TerminalScreen { Id = screens[1] } }],
            });
        }
        var templateId = template.Id!.Value;
        // Strict equivalence: exactly these two screens are stored, including the one given only
        // through its navigation.
        Assert.Equivalent(new[] { screens[0], screens[1] }, await StoredScreenIdsAsync(templateId), strict: true);
        Assert.Equal(templateId, Assert.Single(created.Items).Entity.Id);

        await using (var scope = host.Scope())
        {
            var service = BackEndHost.Get<ITerminalTemplateService>(scope);
            // Read without tracking, so the row can be changed and passed back into the service as
            // a detached entity that keeps its own Id.
            var stored = await BackEndHost.Get<AppDbContext>(scope).TerminalTemplateScreen.AsNoTracking()
                .Where(s => s.TerminalTemplateId == templateId).ToListAsync();
            var changed = stored.Single(s => s.TerminalScreenId == screens[0]);
            changed.TerminalScreenId = screens[2];
            // The row for screens[1] is left out, the kept row now points at screens[2], and
            // screens[3] is new. The check below shows the stored set becomes exactly screens[2]
            // and screens[3].
            await service.SaveAsync(new TerminalTemplate
            {
                Id = templateId,
                Name = "Grading line 2",
                TerminalTemplateScreens = [changed, new() { TerminalScreenId = screens[3] }],
            });
        }

        Assert.Equivalent(new[] { screens[2], screens[3] }, await StoredScreenIdsAsync(templateId), strict: true);
        // Saving an existing Id raises no second created event, only one updated event that
        // carries the new name.
        Assert.Single(created.Items);
        Assert.Equal("Grading line 2", Assert.Single(updated.Items).Entity.Name);
    }

    [Fact]
    public async Task SaveAsync_WhenAScreenWriteFails_LeavesNoTemplate_AndRaisesNothing()
    {
        var screens = await AddScreensAsync(1);
        using var created = new RaisedEvents<EntityCreatedEvent<TerminalTemplate>>(host);
        // A unique name, so the check below can only find a template this test would have left
        // behind.
        var name = $"Broken {Guid.NewGuid():N}";

        await using (var scope = host.Scope())
        {
            // The second screen names no TerminalScreen, so its insert breaks the foreign key.
            var template = new TerminalTemplate
            {
                Name = name,
                TerminalTemplateScreens = [new() { TerminalScreenId = screens[0] }, new() { TerminalScreenId = Guid.NewGuid() }],
            };
            await Assert.ThrowsAsync<DbUpdateException>(() => BackEndHost.Get<ITerminalTemplateService>(scope).SaveAsync(template));
        }

        await using (var scope = host.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(scope);
            // IgnoreQueryFilters, so even a row that the context's query filters would hide still
            // counts.
            Assert.False(await db.TerminalTemplate.IgnoreQueryFilters().AnyAsync(t => t.Name == name));
            // The valid screen row is gone as well, so the whole save was undone, not just the
            // failing insert. screens[0] is new to this test, so no other template's row can
            // match.
            Assert.False(await db.TerminalTemplateScreen.AnyAsync(s => s.TerminalScreenId == screens[0]));
        }
        Assert.Empty(created.Items);
    }
}
