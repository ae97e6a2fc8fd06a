/*
 * Contract for recording one finished performance trace result.
 */
using Shared.Common.Diagnostics;

namespace Shared.Interfaces;

public interface IDiagnosticsService
{
    Task LogPerfTraceAsync(PerfTrace.PerfTraceResult perfTrace);
}
