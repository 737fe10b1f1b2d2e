using System.Collections.Concurrent;
using TalbeLio.Core.Model;
using TalbeLio.Core.Privacy;
using TalbeLio.Engine.Cleanup;

namespace TalbeLio.Engine.Reports;

/// <summary>Pure assembly of the exportable report. No I/O.</summary>
public static class ReportExport
{
    /// <summary>
    /// Status values allowed through unchanged; ordinal comparison, so case variants are treated as
    /// unknown.
    /// </summary>
    private static readonly HashSet<string> AllowedStatuses = new(StringComparer.Ordinal)
        { "completed", "partial", "failed", "rolled-back" };

    public sealed record Input
    {
        public required IReadOnlyList<Finding> Findings { get; init; }
        public IEnumerable<OperationState> Operations { get; init; } = [];
        public required string AppVersion { get; init; }
        public required string RulePackVersion { get; init; }
        public string? OsVersion { get; init; }
        public string? Locale { get; init; }
        public long TotalBytes { get; init; }
        public long FreeBytes { get; init; }
        public bool IncludePaths { get; init; }
        public DateTimeOffset? Now { get; init; }
        /// <summary>
        /// Caps how many finished operations are exported; zero or negative exports none.
        /// </summary>
        public int MaxOperations { get; init; } = 50;
    }

    /// <summary>
    /// With IncludePaths false the result is passed through the redactor and marked Redacted, so
    /// paths are hidden by default.
    /// </summary>
    public static Report Build(Input input)
    {
        var report = new Report
        {
            ReportId = Guid.NewGuid().ToString(),
            CreatedAt = Report.Timestamp(input.Now ?? DateTimeOffset.UtcNow),
            Client = new ReportClient
            {
                Platform = "windows",
                AppVersion = input.AppVersion,
                RulePackVersion = input.RulePackVersion,
                OsVersion = input.OsVersion,
                Locale = input.Locale,
            },
            Redacted = !input.IncludePaths,
            Storage = new ReportStorage
            {
                TotalBytes = Math.Max(0, input.TotalBytes),
                FreeBytes = Math.Max(0, input.FreeBytes),
                ReclaimableBytes = input.Findings.Sum(f => Math.Max(0, f.File.ReclaimableBytes)),
            },
            Findings = ReportBuilder.Aggregate(input.Findings, input.IncludePaths),
        };

        // Open operations are dropped; the newest finished ones are kept first, and any status
        // outside the allowed set is exported as "failed".
        var operations = input.Operations
            .Where(o => !o.IsOpen)
            .OrderByDescending(o => o.StartedAt)
            .Take(Math.Max(0, input.MaxOperations))
            .Select(o => o.ToReport())
            .Select(r => AllowedStatuses.Contains(r.Status)
                ? r
                : new ReportOperation // defensive: never leak an unreviewed status string
                {
                    OperationId = r.OperationId,
                    StartedAt = r.StartedAt,
                    FinishedAt = r.FinishedAt,
                    Status = "failed",
                    ItemCount = r.ItemCount,
                    Bytes = r.Bytes,
                    Skipped = r.Skipped,
                })
            .ToList();
        // Operations stays unset rather than empty when nothing qualifies.
        if (operations.Count > 0)
        {
            report = report with { Operations = operations };
        }

        // Redaction runs last so operations added above are covered too.
        return input.IncludePaths ? report : Redactor.RedactReport(report);
    }

    /// <summary>
    /// Uses local time to the minute, e.g. 2:05 pm local gives "-HHmm" as "1405".
    /// </summary>
    public static string SuggestedFileName(DateTimeOffset now) =>
        $"SafeCleanup-report-{now.ToLocalTime():yyyyMMdd-HHmm}";
}
