namespace TalbeLio.Core.Elevation;

/// <summary>
/// Error codes carried inside a failed <see cref="HelperResponse"/>.
/// </summary>
public static class HelperErrors
{
    /// <summary>
    /// These strings are the wire-level codes sent to the client, so they act as protocol values,
    /// not display text.
    /// </summary>
    public const string Malformed = "malformed";
    public const string Oversized = "oversized";
    public const string UnsupportedVersion = "unsupported-version";
    public const string BadNonce = "bad-nonce";
    public const string Replay = "replay";
    public const string TooManyRequests = "too-many-requests";
    public const string OpNotAllowed = "op-not-allowed";
    public const string InvalidArguments = "invalid-arguments";
    public const string UnknownRule = "unknown-rule";
    public const string RuleNotEligible = "rule-not-eligible";
    public const string PathRejected = "path-rejected";
    public const string UnknownStartupEntry = "unknown-startup-entry";
    public const string UnknownOperation = "unknown-operation";
    /// <summary>The named drive letter is not a <i>local fixed NTFS</i> volume.</summary>
    public const string VolumeNotEligible = "volume-not-eligible";
    /// <summary>
    /// Used for operation exceptions; its detail field carries the exception type name or
    /// "cancelled".
    /// </summary>
    public const string Failed = "failed";
}
