namespace TalbeLio.App.Services;

/// <summary>Result of the elevated cache-clean helper (--clean-cache).</summary>
public sealed record ElevatedCleanResult(int Moved, IReadOnlyList<string> MovedPaths,
    IReadOnlyList<string> Errors);
