namespace TalbeLio.App.Services;

/// <summary>Outcome of a request for a restore point.</summary>
public enum RestorePointStatus
{
    /// <summary>
    /// Only Created means a restore point exists; every other value reports why none was made.
    /// </summary>
    Created,
    Throttled,
    Disabled,
    NotElevated,
    Declined,
    HelperMissing,
    Failed,
}
