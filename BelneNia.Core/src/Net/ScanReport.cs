/*
 * Immutable records for a scan result: graded overall score plus per-metric values and scores.
 */
namespace BelneNia.Core.Net;

public sealed record ScanMetric(string Name, string Value, double Score, string? Detail = null);

public sealed record ScanReport(DateTimeOffset At, string Grade, double Score, string Medium,
    IReadOnlyList<ScanMetric> Metrics);
