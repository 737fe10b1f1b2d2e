using System.Collections.Immutable;

namespace TalbeLio.Core.Elevation;

/// Operation names for the helper: the closed set of operations the GUI requests.
/// The vocabulary is fixed and small; any other op is rejected.
public static class HelperOps
{
    public const string Ping = "ping";
    public const string CreateRestorePoint = "create-restore-point";
    public const string SetMachineStartupApproved = "set-machine-startup-approved";
    public const string QuarantineRulePaths = "quarantine-rule-paths";
    public const string RollbackOperation = "rollback-operation";
    public const string ListOperations = "list-operations";
    public const string EnumerateVolumeSizes = "enumerate-volume-sizes";
    public const string Shutdown = "shutdown";

    /// <summary>
    /// Ordinal comparison means operation names must match exactly, including case.
    /// </summary>
    public static readonly IReadOnlySet<string> Allowed =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Ping, CreateRestorePoint, SetMachineStartupApproved, QuarantineRulePaths,
            RollbackOperation, ListOperations, EnumerateVolumeSizes, Shutdown
        };

    /// Operations that change no system state.
    public static readonly IReadOnlySet<string> ReadOnly =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Ping, ListOperations, EnumerateVolumeSizes, Shutdown
        };
}

/// <summary>
/// One explicit file queued for quarantine.
/// </summary>
public sealed record HelperFileItem(string Path, long Size, long MtimeTicks);
