using System.Diagnostics;

namespace Shared.Common.Diagnostics;

/// <summary>
/// Times a named operation step by step: each Step records the time since the previous one, and
/// Finish gives the result with the total time.
/// </summary>
public class PerfTrace(string name)
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly List<PerfTraceStep> _steps = [];
    private double _lastStepAt;

    public void Step(string stepName)
    {
        var now = _stopwatch.Elapsed.TotalMilliseconds;
        _steps.Add(new PerfTraceStep(stepName, now - _lastStepAt));
        _lastStepAt = now;
    }

    public PerfTraceResult Finish()
    {
        return new PerfTraceResult { Name = name, TotalMilliseconds = _stopwatch.Elapsed.TotalMilliseconds, Steps = [.. _steps] };
    }

    public record PerfTraceStep(string Name, double Milliseconds);

    public class PerfTraceResult
    {
        public string Name { get; set; } = string.Empty;
        public double TotalMilliseconds { get; set; }
        public List<PerfTraceStep> Steps { get; set; } = [];
    }
}
