/*
 * Defines the shape of the JSON report and builds its per-rule findings summary. Report is the
 * root object and holds the client, storage, findings, operations and performance sections, which
 * are written with the shared JsonOptions. ReportBuilder.Aggregate turns individual findings into
 * one row per rule id, which fills the Findings list. Timestamp produces the string form that the
 * timestamp fields expect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalbeLio.Core.Model;

/// <summary>
/// TalbeLio Report — the v1 contract, serialized as JSON
/// (risk values as strings, RFC 3339 UTC timestamps).
/// </summary>
public sealed record Report
{
    /// <summary>
    /// The schema number defaults to 1 unless it is set.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("reportId")] public required string ReportId { get; init; }
    [JsonPropertyName("createdAt")] public required string CreatedAt { get; init; }
    [JsonPropertyName("client")] public required ReportClient Client { get; init; }
    [JsonPropertyName("redacted")] public bool Redacted { get; set; }
    [JsonPropertyName("storage")] public required ReportStorage Storage { get; init; }
    [JsonPropertyName("findings")] public List<ReportFinding> Findings { get; init; } = new();
    [JsonPropertyName("operations")] public List<ReportOperation> Operations { get; set; } = new();
    [JsonPropertyName("performance")] public ReportPerformance? Performance { get; set; }

    /// <summary>
    /// Null properties are left out of the JSON, so a null SamplePaths, Performance, Skipped,
    /// ReclaimableBytes or optional string does not appear. Zero numbers that are not nullable are
    /// still written.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>
    /// The shared JsonOptions are used, so the output is indented and has no nulls.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>RFC 3339 UTC with millisecond precision.</summary>
    public static string Timestamp(DateTimeOffset t) =>
        t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}

/// <summary>
/// Platform, AppVersion and RulePackVersion must be set; OsVersion and Locale disappear from the
/// JSON when they are null.
/// </summary>
public sealed class ReportClient
{
    [JsonPropertyName("platform")] public required string Platform { get; init; }
    [JsonPropertyName("osVersion")] public string? OsVersion { get; init; }
    [JsonPropertyName("appVersion")] public required string AppVersion { get; init; }
    [JsonPropertyName("rulePackVersion")] public required string RulePackVersion { get; init; }
    [JsonPropertyName("locale")] public string? Locale { get; init; }
}

public sealed class ReportStorage
{
    [JsonPropertyName("totalBytes")] public long TotalBytes { get; init; }
    [JsonPropertyName("freeBytes")] public long FreeBytes { get; init; }
    [JsonPropertyName("reclaimableBytes")] public long? ReclaimableBytes { get; init; }
}

public sealed class ReportFinding
{
    /// <summary>
    /// Aggregate stops adding paths at this limit.
    /// </summary>
    public const int MaxSamplePaths = 20;

    [JsonPropertyName("ruleId")] public required string RuleId { get; init; }
    [JsonPropertyName("risk")] public required string Risk { get; init; }
    [JsonPropertyName("count")] public long Count { get; set; }
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    /// <summary>Omitted when sample paths are not included.</summary>
    [JsonPropertyName("samplePaths")] public List<string>? SamplePaths { get; set; }
}

public sealed class ReportOperation
{
    [JsonPropertyName("operationId")] public required string OperationId { get; init; }
    [JsonPropertyName("startedAt")] public required string StartedAt { get; init; }
    [JsonPropertyName("finishedAt")] public string? FinishedAt { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    [JsonPropertyName("itemCount")] public long ItemCount { get; set; }
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    /// <summary>
    /// Null means the field is omitted, which is different from a written 0.
    /// </summary>
    [JsonPropertyName("skipped")] public long? Skipped { get; set; }
    // No item identifiers — privacy-safe by construction.
}

public sealed class ReportPerformance
{
    [JsonPropertyName("metrics")] public List<ReportMetric> Metrics { get; init; } = new();
}

public sealed class ReportMetric
{
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("unit")] public required string Unit { get; init; }
    [JsonPropertyName("before")] public double? Before { get; init; }
    [JsonPropertyName("after")] public double? After { get; init; }
    [JsonPropertyName("samples")] public int? Samples { get; init; }
    [JsonPropertyName("verdict")] public string? Verdict { get; init; }
}

public static class ReportBuilder
{
    /// <summary>Aggregate findings by rule id: count, bytes, up to 20 sample paths.</summary>
    public static List<ReportFinding> Aggregate(
        IEnumerable<Finding> findings,
        bool includeSamplePaths)
    {
        // Rule ids are compared ordinally, so ids that differ only in case get separate rows.
        var byRule = new Dictionary<string, ReportFinding>(StringComparer.Ordinal);
        // Rows come out in the order each rule was first seen. Example: findings for B, A, B give
        // [B (count 2), A (count 1)].
        var order = new List<string>();
        foreach (var finding in findings)
        {
            if (!byRule.TryGetValue(finding.RuleId, out var row))
            {
                // Risk is taken from a rule's first finding; later findings for the same rule do
                // not change it. ToWire throws on an undefined Risk value.
                row = new ReportFinding
                {
                    RuleId = finding.RuleId,
                    Risk = finding.Risk.ToWire(),
                    SamplePaths = includeSamplePaths ? new List<string>() : null,
                };
                byRule[finding.RuleId] = row;
                order.Add(finding.RuleId);
            }
            row.Count++;
            row.Bytes += finding.File.ReclaimableBytes;
            // The pattern fails when sampling is off (the list is null) or when the list is full.
            // Example: 25 findings give Count 25 but only 20 paths.
            if (row.SamplePaths is { Count: < ReportFinding.MaxSamplePaths } paths)
            {
                paths.Add(finding.File.Path);
            }
        }
        return order.Select(id => byRule[id]).ToList();
    }
}
