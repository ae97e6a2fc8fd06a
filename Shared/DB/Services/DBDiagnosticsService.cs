/*
 * Turns a client's PerfTrace result into one Information-level log entry and returns an already
 * completed task, so nothing is awaited or stored.
 */
using Microsoft.Extensions.Logging;
using Shared.Common.Diagnostics;
using Shared.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Writes the performance traces that clients send to the back end's log.
/// </summary>
public class DBDiagnosticsService : IDiagnosticsService
{
    private readonly ILogger<DBDiagnosticsService> _logger;

    public DBDiagnosticsService(ILogger<DBDiagnosticsService> logger)
    {
        _logger = logger;
    }

    public Task LogPerfTraceAsync(PerfTrace.PerfTraceResult perfTrace)
    {
        // Steps are flattened into one string: steps A at 1.5 and B at 2 give "A 1.5 ms, B 2 ms",
        // and the 0.### format keeps at most three decimals.
        _logger.LogInformation("PerfTrace {Name}: {TotalMilliseconds:0.###} ms ({Steps})",
            perfTrace.Name,
            perfTrace.TotalMilliseconds,
            string.Join(", ", perfTrace.Steps.Select(s => $"{s.Name} {s.Milliseconds:0.###} ms")));
        return Task.CompletedTask;
    }
}
