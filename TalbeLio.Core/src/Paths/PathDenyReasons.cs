namespace TalbeLio.Core.Paths;

// Stable denial codes carried in PathGuardResult.Reason. Each names one checked condition in `PathNormalizer` or `PathGuard`; they are
// part of the API, so they are lower-case dashed and never reworded once shipped.
public static class PathDenyReasons
{
    /// <summary>
    /// Rejection codes produced by PathNormalizer and PathGuard; each names the first failing check for a
    /// candidate path.
    /// </summary>
    public const string Empty = "empty";                                // the path value was blank/whitespace
    public const string NulChar = "nul-char";                           // contained a NUL character
    public const string DevicePath = "device-path";                     // `\\?\` or `\\.\` Win32 device/file-namespace prefix
    public const string Unc = "unc";                                    // UNC path (`\\server\share`)
    public const string NotAbsolute = "not-absolute";                   // relative path - no authoritative root to anchor it to
    public const string Traversal = "traversal";                        // a `.`/`..` path segment was present
    public const string AlternateDataStream = "ads";                    // colon in a path segment (NTFS alternate data stream)
    public const string InvalidCharacter = "invalid-char";              // a character from the Windows filename-invalid set
    public const string TrailingDotOrSpace = "trailing-dot-space";      // a path segment ended with `.` or space
    public const string ReservedName = "reserved-name";                 // a Windows reserved device name (`CON`, `NUL`, ...)
    public const string ShortName = "short-name";                       // an 8.3 short-name-looking segment
    public const string SegmentTooLong = "segment-too-long";            // a single segment exceeded the platform's max component length
    public const string PathTooLong = "path-too-long";                  // total path length exceeded the platform limit
    /// <summary>
    /// Reported when the configured root itself is invalid, distinct from a bad candidate, so
    /// callers can tell configuration from input faults.
    /// </summary>
    public const string RootInvalid = "root-invalid";                   // the *allowed root* itself failed validation
    /// <summary>
    /// The root itself is refused so a request can never target the whole allowed tree.
    /// </summary>
    public const string IsRoot = "is-root";                             // the candidate equals the allowed root
    public const string OutsideRoot = "outside-root";                   // the candidate is not below the allowed root at all
    public const string Protected = "protected";                        // the candidate is, or lies below, a caller-supplied protected directory
    /// <summary>
    /// Covers the reverse case of Protected: removing a parent would take the protected directory
    /// with it.
    /// </summary>
    public const string ProtectedAncestor = "protected-ancestor";       // the candidate is an ancestor of a protected directory, which would delete it
}

// The platform a path is evaluated against.
public enum PathPlatform { Windows, Posix }
