/*
 * Saves a terminal template and its screen rows in one database transaction, then raises a created
 * or updated event. _saveAsync detaches the screen list, writes the template, and
 * SyncTerminalTemplateScreens matches stored screens to the incoming list by deleting, adding and
 * updating. Any exception rolls back and rethrows, so a failed save raises no event.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class TerminalTemplateService : DBBaseEntityService<TerminalTemplate>, ITerminalTemplateService
{
    private readonly ITerminalTemplateRepository _terminalTemplateRepository;
    private readonly ITerminalTemplateScreenRepository _terminalTemplateScreenRepository;

    public TerminalTemplateService(
        AppDbContext dbContext,
        ITerminalTemplateRepository terminalTemplateRepository,
        ITerminalTemplateScreenRepository terminalTemplateScreenRepository,
        IEntityEventStore entityEventStore
    ) : base(dbContext, terminalTemplateRepository, entityEventStore)
    {
        _terminalTemplateRepository = terminalTemplateRepository;
        _terminalTemplateScreenRepository = terminalTemplateScreenRepository;
    }

    public override async Task<TerminalTemplate> AddAsync(TerminalTemplate terminalTemplate)
    {
        // The event is raised only after _saveAsync has committed, and if saving throws no event
        // is raised.
        var result = await _saveAsync(terminalTemplate);

        await _entityEventStore.Raise(new EntityCreatedEvent<TerminalTemplate>(result));

        return result;
    }

    public override async Task<TerminalTemplate> UpdateAsync(TerminalTemplate terminalTemplate)
    {
        var result = await _saveAsync(terminalTemplate);

        await _entityEventStore.Raise(new EntityUpdatedEvent<TerminalTemplate>(result));

        return result;
    }

    private async Task<TerminalTemplate> _saveAsync(TerminalTemplate terminalTemplate)
    {
        // One transaction covers the template write and every screen delete, add and update, and
        // it commits only once syncing finishes.
        using var transaction = await _dbContext.Database.BeginTransactionAsync();

        try
        {
            // A null screen list counts as empty, so syncing then deletes every stored screen of
            // the template.
            var terminalTemplateScreens = terminalTemplate.TerminalTemplateScreens ?? [];

            // The template goes to its repository without screens, which are written one by one in
            // SyncTerminalTemplateScreens.
            terminalTemplate.TerminalTemplateScreens = null;

            // A null Id marks a new template; the returned instance replaces the local one, and
            // its Id is the one the screens receive.
            if (terminalTemplate.Id == null)
            {
                terminalTemplate = await _terminalTemplateRepository.AddAsync(terminalTemplate);
            }
            else
            {
                terminalTemplate = await _terminalTemplateRepository.UpdateAsync(terminalTemplate);
            }

            await SyncTerminalTemplateScreens(terminalTemplate, terminalTemplateScreens);

            await transaction.CommitAsync();

            return terminalTemplate;
        }
        catch
        {
            await transaction.RollbackAsync();

            throw;
        }
    }

    private async Task SyncTerminalTemplateScreens(
        TerminalTemplate terminalTemplate,
        List<TerminalTemplateScreen> terminalTemplateScreens
    )
    {
        // All screens are fetched and then filtered in memory to those of this template.
        var terminalTemplateScreensDB = (await _terminalTemplateScreenRepository.GetAllAsync())
            .Where(tts => tts.TerminalTemplateId == terminalTemplate.Id)
            .ToList();

        var terminalTemplateScreensToAdd = terminalTemplateScreens
            .Where(screen => screen.Id == null)
            .ToList();

        var terminalTemplateScreensToUpdate = terminalTemplateScreens
            .Where(screen => screen.Id != null)
            .ToList();

        // Stored screens whose Id is absent among the incoming screens are deleted: with stored A,
        // B and C and incoming Ids B and D, A and C are deleted, while D goes to the update loop.
        var terminalTemplateScreensToDelete = terminalTemplateScreensDB
            .ExceptBy(terminalTemplateScreensToUpdate.Select(screen => screen.Id), screen => screen.Id)
            .ToList();

        foreach (var terminalTemplateScreen in terminalTemplateScreensToDelete)
        {
            await _terminalTemplateScreenRepository.DeleteAsync(terminalTemplateScreen);
        }

        foreach (var terminalTemplateScreen in terminalTemplateScreensToAdd)
        {
            terminalTemplateScreen.TerminalTemplateId = terminalTemplate.Id;

            await SaveTerminalTemplateScreenAsync(terminalTemplateScreen);
        }

        foreach (var terminalTemplateScreen in terminalTemplateScreensToUpdate)
        {
            terminalTemplateScreen.TerminalTemplateId = terminalTemplate.Id;

            await SaveTerminalTemplateScreenAsync(terminalTemplateScreen);
        }
    }

    private async Task<TerminalTemplateScreen> SaveTerminalTemplateScreenAsync(
        TerminalTemplateScreen terminalTemplateScreen
    )
    {
        // A TerminalScreenId that is already set wins, and only when it is null is it copied from
        // the attached TerminalScreen.
        if (terminalTemplateScreen.TerminalScreen is not null)
        {
            if (terminalTemplateScreen.TerminalScreenId == null)
            {
                terminalTemplateScreen.TerminalScreenId = terminalTemplateScreen.TerminalScreen.Id;
            }
        }

        // The navigation is cleared so only the TerminalScreenId key is handed to the repository.
        terminalTemplateScreen.TerminalScreen = null;

        if (terminalTemplateScreen.Id == null)
        {
            terminalTemplateScreen = await _terminalTemplateScreenRepository.AddAsync(
                terminalTemplateScreen
            );
        }
        else
        {
            terminalTemplateScreen = await _terminalTemplateScreenRepository.UpdateAsync(
                terminalTemplateScreen
            );
        }

        return terminalTemplateScreen;
    }
}
