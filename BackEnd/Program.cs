using Microsoft.EntityFrameworkCore;
using Shared.Client;
using Shared.Common.Services;
using Shared.Data.DbContexts;
using Shared.DB.Interfaces;
using Shared.DB.Repositories;
using Shared.DB.Services;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

BackEndApp.Create(args).Run();

/// <summary>
/// The back end's start: the program and the tests build the host through Create.
/// </summary>
public static class BackEndApp
{
    /// <summary>
    /// Builds the host over the given SQLite connection string (else ConnectionStrings:AppDb) and
    /// address (else --urls), applies every pending migration and maps the hub at /hub.
    /// </summary>
    public static WebApplication Create(string[] args, string? connectionString = null, string? url = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (url != null)
            builder.WebHost.UseUrls(url);

        connectionString ??= builder.Configuration.GetConnectionString("AppDb");
        builder.Services.AddDbContext<AppDbContext>(options => options.UseSqlite(connectionString));

        // Each DB*Repository under its own I*Repository; the rest of the entities get the generic one.
        foreach (var type in typeof(DBBaseEntityRepository<>).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false, IsGenericType: false } && t.Name.StartsWith("DB") && t.Name.EndsWith("Repository")))
        {
            foreach (var contract in type.GetInterfaces())
                builder.Services.AddScoped(contract, type);
        }
        builder.Services.AddScoped(typeof(IBaseEntityRepository<>), typeof(DBBaseEntityRepository<>));

        builder.Services.AddSingleton<IEntityEventStore, EntityEventStore>();
        builder.Services.AddSingleton<IDocumentLeaseStore, DocumentLeaseStore>();
        builder.Services.AddScoped<ICustomerService, DBCustomerService>();
        builder.Services.AddScoped<IDocumentService, DBDocumentService>();
        builder.Services.AddScoped<IDocumentLineService, DBDocumentLineService>();
        builder.Services.AddScoped<IDocumentLineAllocationService, DBDocumentLineAllocationService>();
        builder.Services.AddScoped<IDocumentStatusService, DBDocumentStatusService>();
        builder.Services.AddScoped<IDocumentTypeService, DBDocumentTypeService>();
        builder.Services.AddScoped<IDocumentTypeDocumentStatusMappingService, DBDocumentTypeDocumentStatusMappingService>();
        builder.Services.AddScoped<IDiagnosticsService, DBDiagnosticsService>();
        builder.Services.AddScoped<ITerminalTemplateService, TerminalTemplateService>();
        builder.Services.AddScoped<ILocationService, DBLocationService>();
        builder.Services.AddScoped<ILotService, DBLotService>();
        builder.Services.AddScoped<ILotTypeService, DBLotTypeService>();
        builder.Services.AddScoped<IProductService, DBProductService>();
        builder.Services.AddScoped<ITradeLotService, DBTradeLotService>();
        builder.Services.AddScoped<IUOMService, DBUOMService>();
        builder.Services.AddScoped<ProductionReplenishmentService>();
        builder.Services.AddScoped<IProductionRunService, DBProductionRunService>();

        // Whole documents with their lines and allocations go in one message.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 16 * 1024 * 1024)
            .AddJsonProtocol(o => HubJson.Configure(o.PayloadSerializerOptions));

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.Migrate();

        app.MapHub<AppHub>("/hub");

        return app;
    }
}
