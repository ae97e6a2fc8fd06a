namespace Shared.Common.Diagnostics;

/// <summary>
/// A timed operation of a client, as it reaches the back end.
/// </summary>
public class PerfTrace
{
    public record PerfTraceStep(string Name, double Milliseconds);

    /// <summary>
    /// The trace's name, its total time and its named steps.
    /// </summary>
    public class PerfTraceResult
    {
        public string Name { get; set; } = string.Empty;
        public double TotalMilliseconds { get; set; }
        public List<PerfTraceStep> Steps { get; set; } = [];
    }
}
