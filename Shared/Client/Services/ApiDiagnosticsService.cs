/*
 * Sends a finished performance trace result to the hub to be logged, awaiting only completion.
 */
#nullable disable
using Shared.Client.Interfaces;
using Shared.Common.Diagnostics;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.Client.Services;

public class ApiDiagnosticsService : IDiagnosticsService
{
    private readonly IApiClient _apiClient;
    private readonly IEntityEventStore _entityEventStore;

    public ApiDiagnosticsService(IApiClient apiClient, IEntityEventStore entityEventStore)
    {
        _apiClient = apiClient;
        _entityEventStore = entityEventStore;
    }

    public async Task LogPerfTraceAsync(PerfTrace.PerfTraceResult perfTrace)
    {
        await _apiClient.Hub.Diagnostics_LogPerfTraceAsync(perfTrace);
    }
}
