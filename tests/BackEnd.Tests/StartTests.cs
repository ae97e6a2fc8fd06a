/*
 * Checks the first start of the back end on a database file that does not yet exist. After
 * InitializeAsync, the app answers HTTP on its address, has applied 10 migrations, and can query
 * every entity set. It then stops and disposes the app and builds a second one on the same
 * connection string and address. The second app must find no pending migrations and still exactly
 * 10 applied. The finally block deletes the file even when an assertion fails.
 */
using System.Collections;
using System.Net;
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;

namespace BackEnd.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_CreatesAndMigratesANewDatabase_ServesOnTheAddress_AndAppliesNothingTwiceOnTheSameFile()
    {
        var host = new BackEndHost();
        Assert.False(File.Exists(host.DatabasePath));
        await host.InitializeAsync();
        try
        {
            using (var http = new HttpClient())
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(host.Url)).StatusCode);

            await using (var scope = host.Scope())
            {
                var db = BackEndHost.Get<AppDbContext>(scope);
                Assert.Equal(10, (await db.Database.GetAppliedMigrationsAsync()).Count());

                // Every entity set can be queried on the migrated schema.
                foreach (var set in typeof(AppDbContext).GetProperties().Where(p => p.PropertyType.Name == "DbSet`1"))
                    foreach (var _ in (IEnumerable)set.GetValue(db)!) break;
            }
            // The first app is stopped and disposed before the second is built on the same file
            // and address.
            await host.App.StopAsync();
            await host.App.DisposeAsync();

            await using var again = BackEndApp.Create([], host.ConnectionString, host.Url);
            await using var againScope = again.Services.CreateAsyncScope();
            var againDb = againScope.ServiceProvider.GetRequiredService<AppDbContext>();
            Assert.Empty(await againDb.Database.GetPendingMigrationsAsync());
            Assert.Equal(10, (await againDb.Database.GetAppliedMigrationsAsync()).Count());
        }
        finally
        {
            File.Delete(host.DatabasePath);
        }
    }
}
