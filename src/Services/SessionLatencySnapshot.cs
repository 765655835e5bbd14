using System.Globalization;

namespace RemoteSupport.App.Services;

/// <summary>
/// Point-in-time latency measurements for one side of an active support session.
/// </summary>
internal sealed record SessionLatencySnapshot(
    IReadOnlyDictionary<SessionLatencyMetric, SessionLatencyMetricSnapshot> Metrics,
    int PendingFrameCorrelations,
    int PendingInputCorrelations,
    long DroppedFrameCorrelations,
    long DroppedInputCorrelations)
{
    public string ToCompactDiagnosticText()
    {
        // Enum order keeps the line stable between calls, and the invariant culture always prints
        // a period as the decimal separator.
        IEnumerable<string> metricText = Metrics
            .OrderBy(pair => pair.Key)
            .Select(pair => string.Create(
                CultureInfo.InvariantCulture,
                $"{pair.Key}:n={pair.Value.SampleCount},avg={pair.Value.AverageMilliseconds:F1}ms,p95={pair.Value.RecentP95Milliseconds:F1}ms,max={pair.Value.MaximumMilliseconds:F1}ms"));
        // With no metrics the result is an empty string.
        return string.Join("; ", metricText);
    }
}

/// <summary>
/// Bounded latency samples for one pipeline boundary.
/// </summary>
internal sealed record SessionLatencyMetricSnapshot(
    long SampleCount,
    double LatestMilliseconds,
    double AverageMilliseconds,
    double MaximumMilliseconds,
    double RecentP95Milliseconds);
