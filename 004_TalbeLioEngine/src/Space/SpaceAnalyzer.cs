namespace TalbeLio.Engine.Space;

public sealed class SpaceAnalyzerOptions
{
    /// <summary>
    /// Defaults to the processor count, held between 2 and 8: 16 cores give 8, a single core gives
    /// 2.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Clamp(Environment.ProcessorCount, 2, 8);
    public int FilesPerDirectory { get; init; } = 24;
    public int LargestFiles { get; init; } = 100;
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(150);
}

/// <summary>
/// Deriving from IOException lets callers that handle I/O failures also catch a root that is a
/// link.
/// </summary>
public sealed class RootIsReparsePointException : IOException
{
    public RootIsReparsePointException(string path)
        : base($"'{path}' is a link (reparse point); choose the real folder.") { }
}

public sealed record SpaceProgress(long Files, long Directories, long Bytes, string CurrentDirectory);

public sealed record SpaceFile(string Path, long Bytes, long LogicalBytes, DateTimeOffset? LastWriteUtc = null);
