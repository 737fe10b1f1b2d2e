using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalbeLio.Core.Elevation;

/// <summary>
/// Immutable wire contract for the elevated helper, shared by the GUI and the
/// helper binary so that the two can never drift out of sync.
/// </summary>
public static class HelperProtocol
{
    /// <summary>Bump on any wire-incompatible change.</summary>
    public const int Version = 1;

    /// <summary>Largest accepted frame size in bytes.</summary>
    public const int MaxFrameBytes = 64 * 1024;

    /// <summary>Maximum items accepted per request.</summary>
    public const int MaxItemsPerRequest = 256;

    /// <summary>Request budget per session.</summary>
    public const int MaxRequestsPerSession = 64;

    /// <summary>Nonce: 32 random bytes, encoded unpadded base64url.</summary>
    public const int NonceBytes = 32;

    /// <summary>Keeps list-operations responses well under <see cref="MaxFrameBytes"/>.</summary>
    public const int MaxOperationSummaries = 100;

    /// <summary>Keeps summaries small.</summary>
    public const int MaxRuleIdsPerSummary = 4;

    /// <summary>Maximum directories one volume-size enumeration may walk.</summary>
    public const int MaxVolumeDirectories = 500;

    /// <summary>Maximum depth of the volume-size enumeration.</summary>
    public const int MaxVolumeDepth = 4;

    /// <summary>Maximum length of a startup entry name.</summary>
    public const int MaxStartupNameLength = 260;

    /// <summary>Unpadded base64url of <see cref="NonceBytes"/> random bytes (43 chars).</summary>
    public static string NewNonce() => Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(NonceBytes));

    private const string PipePrefix = "TalbeLio.Helper.";

    /// <summary>
    /// 16 random bytes give 32 lowercase hex chars after the prefix, the length IsValidPipeName expects.
    /// </summary>
    public static string NewPipeName() =>
        PipePrefix + Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    public static bool IsValidPipeName(string? name) =>
        name != null && name.Length == PipePrefix.Length + 32 && name.StartsWith(PipePrefix, StringComparison.Ordinal)
        && !name.AsSpan(PipePrefix.Length).ContainsAnyExcept("0123456789abcdef".AsSpan());

    /// <summary>Exact nonce shape (no sloppy character filter).</summary>
    public static bool IsValidNonce(string? nonce)
    {
        // 32 bytes encode to 43 unpadded base64url chars: ceil(32*4/3) = 43.
        if (nonce == null || nonce.Length != 43) return false;
        foreach (char c in nonce)
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') return false;
        return true;
    }

    /// <summary>Constant-time nonce comparison.</summary>
    public static bool NonceEquals(string expected, string? actual)
    {
        if (actual == null) return false;
        // Lengths are compared first; FixedTimeEquals then hides where the contents differ, though
        // a length mismatch still returns early.
        byte[] a = System.Text.Encoding.ASCII.GetBytes(expected), b = System.Text.Encoding.ASCII.GetBytes(actual);
        return a.Length == b.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// This maps standard base64 to the URL-safe alphabet so the nonce uses only letters, digits,
    /// '-' and '_'.
    /// </summary>
    internal static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        NumberHandling = JsonNumberHandling.Strict,
        MaxDepth = 8,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower, false) }
    };
}
