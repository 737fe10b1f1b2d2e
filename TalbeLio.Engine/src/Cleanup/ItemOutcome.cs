/*
 * Defines the terms a cleanup journal uses: how an item's handling ended, which state an item is
 * in, and the string tags that mark journal records. Every outcome except Quarantined and Failed
 * names a reason the item was skipped.
 */
namespace TalbeLio.Engine.Cleanup;

public enum ItemOutcome
{
    Quarantined,
    SkippedChanged,
    SkippedLocked,
    SkippedGuard,
    SkippedLink,
    SkippedMissing,
    SkippedNotActionable,
    SkippedRequirement,
    SkippedAccessDenied,
    /// <summary>Cloud Files placeholder — never moved.</summary>
    SkippedCloud,
    /// <summary>ERROR_DISK_FULL.</summary>
    SkippedDiskFull,
    Failed,
}

public enum ItemState
{
    /// <summary>
    /// Intended, Moved and Skipped each have a matching Restore state.
    /// </summary>
    Intended, Moved, Skipped,
    RestoreIntended, Restored, RestoreSkipped,
    Purged,
}

public static class JournalTypes
{
    public const string OpBegin = "op-begin";
    public const string Intent = "intent";
    public const string Moved = "moved";
    public const string Skipped = "skipped";
    public const string OpEnd = "op-end";
    /// <summary>Changes a closed operation's status without closing it again.</summary>
    public const string OpStatus = "op-status";
    public const string RestoreIntent = "restore-intent";
    public const string Restored = "restored";
    public const string RestoreSkipped = "restore-skipped";
    public const string Purged = "purged";
}
