namespace TalbeLio.Core.Elevation;

/// <summary>
/// The helper's typed operation set. The vocabulary is fixed and small; any other op is rejected.
/// </summary>
public static class HelperOps
{
    public const string Ping = "ping";
    public const string Shutdown = "shutdown";
    public const string CreateRestorePoint = "create-restore-point";
    public const string SetMachineStartupApproved = "set-machine-startup-approved";
    public const string QuarantineRulePaths = "quarantine-rule-paths";
    public const string ListOperations = "list-operations";
    public const string EnumerateVolumeSizes = "enumerate-volume-sizes";
    public const string RollbackOperation = "rollback-operation";

    /// <summary>
    /// Ordinal comparison makes op names case-sensitive: "Ping" or "PING" is not in the set and is
    /// rejected as op-not-allowed.
    /// </summary>
    public static readonly IReadOnlySet<string> Allowed = new HashSet<string>(StringComparer.Ordinal)
    {
        Ping, Shutdown, CreateRestorePoint, SetMachineStartupApproved, QuarantineRulePaths, ListOperations,
        EnumerateVolumeSizes, RollbackOperation,
    };
}

/// <summary>
/// A request that survived validation against the fixed operation set and the helper's own
/// live rule pack.
/// </summary>
public abstract record ValidatedHelperRequest(long Seq);

public sealed record ValidatedPing(long Seq) : ValidatedHelperRequest(Seq);

public sealed record ValidatedShutdown(long Seq) : ValidatedHelperRequest(Seq);

public sealed record ValidatedRestorePoint(long Seq) : ValidatedHelperRequest(Seq);

/// <summary>Bound to an entry that exists in the helper's live startup inventory.</summary>
public sealed record ValidatedStartupChange(
    long Seq,
    MachineStartupLocation Location,
    string Name,
    bool Enabled) : ValidatedHelperRequest(Seq);

/// <summary>Bound to the helper's own rule: the rule id is resolved against the helper's live
/// matcher, and every item matched a target of that rule.</summary>
public sealed record ValidatedCleanup : ValidatedHelperRequest
{
    /// <summary>
    /// Internal so that only the validator in this assembly can build one; a caller elsewhere
    /// cannot claim an unchecked rule or item list as validated.
    /// </summary>
    internal ValidatedCleanup(
        long seq,
        TalbeLio.Core.Rules.Rule rule,
        IReadOnlyList<ValidatedCleanupItem> items)
        : base(seq)
    {
        Rule = rule;
        Items = items;
    }

    public TalbeLio.Core.Rules.Rule Rule { get; }

    public IReadOnlyList<ValidatedCleanupItem> Items { get; }
}

/// <summary>Bound to an `operationId`: pure lookup, never a user-supplied location or hash.</summary>
public sealed record ValidatedRollback : ValidatedHelperRequest
{
    /// <summary>
    /// Internal for the same reason: the id reaching this record has already passed the
    /// operation-id pattern check.
    /// </summary>
    internal ValidatedRollback(long seq, string operationId)
        : base(seq)
    {
        OperationId = operationId;
    }

    public string OperationId { get; }
}

public sealed record ValidatedListOperations : ValidatedHelperRequest
{
    internal ValidatedListOperations(long seq)
        : base(seq)
    {
    }
}

/// <summary>Bound to a single drive letter the helper confirmed as a local, fixed NTFS volume.</summary>
public sealed record ValidatedVolumeEnumeration : ValidatedHelperRequest
{
    /// <summary>
    /// The letter is always a single upper-case A to Z, already confirmed against the live volume
    /// inventory.
    /// </summary>
    internal ValidatedVolumeEnumeration(long seq, char driveLetter)
        : base(seq)
    {
        DriveLetter = driveLetter;
    }

    public char DriveLetter { get; }
}

/// <summary>Either a validated request or a rejection with an error code and optional detail.</summary>
public sealed record HelperValidation(ValidatedHelperRequest? Value, string? Error, string? Detail)
{
    /// <summary>
    /// Accept always sets a non-null Value and Reject always leaves it null, so Value alone decides
    /// success.
    /// </summary>
    public bool Ok => Value is not null;

    internal static HelperValidation Accept(ValidatedHelperRequest v) => new(v, null, null);

    internal static HelperValidation Reject(string error, string? detail = null) => new(null, error, detail);
}
