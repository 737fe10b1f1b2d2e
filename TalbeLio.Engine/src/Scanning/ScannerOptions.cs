namespace TalbeLio.Engine.Scanning;

/// <summary>
/// Options for a scan execution.
/// </summary>
public sealed class ScannerOptions
{
    /// <summary>
    /// Half the processor count, kept between 1 and 4. For example, 16 cores give 4 and 1 core
    /// gives 1.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>Whether identities are captured for found files.</summary>
    public bool CaptureIdentity { get; init; } = true;
}

/// <summary>Progress snapshot.</summary>
public sealed record ScanProgress(string? CurrentRuleId, long FilesExamined, long Findings, long Bytes);
