/*
 * Holds the error codes as lower-case dashed string constants, one per named transparency failure,
 * so callers compare codes by plain string equality.
 */
namespace TalbeLio.Core.Transparency;

/// <summary>
/// Being const, each value is copied into calling assemblies at compile time, so changing one
/// requires rebuilding every caller.
/// </summary>
public static class TransparencyErrors
{
    public const string SchemaInvalid = "schema-invalid";
    public const string SthSignatureInvalid = "sth-signature-invalid";
    public const string LogIdMismatch = "log-id-mismatch";
    public const string TreeShrunk = "tree-shrunk";
    public const string SplitView = "split-view";
    public const string ConsistencyProofMissing = "consistency-proof-missing";
    public const string ConsistencyProofInvalid = "consistency-proof-invalid";
    public const string TimestampRegressed = "timestamp-regressed";
    public const string TimestampInFuture = "timestamp-in-future";
    public const string SthStale = "sth-stale";
    public const string PackHashMismatch = "pack-hash-mismatch";
    public const string EntryMismatch = "entry-mismatch";
    public const string NotIncluded = "not-included";
}
