namespace TalbeLio.Core.Elevation;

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
