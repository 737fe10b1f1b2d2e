using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using TalbeLio.Core.Json;

namespace TalbeLio.Core.Link;

/// <summary>Byte-level encodings the link specs call out explicitly: base64url without padding for
/// Base64Url-wire keys (§4) and for the protocol-link.md §5 external-hashes-v2 blob messages.</summary>
public static class LinkEncoding
{
    public static string B64u(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64u(string? s, int? length = null)
    {
        // A length of 1 mod 4 cannot come from any byte count, and the alphabet check refuses '='
        // padding and the standard '+' and '/'.
        if (s is null || s.Length % 4 == 1 || !s.All(IsB64uChar))
            throw new LinkException("malformed", "invalid base64url");
        string std = s.Replace('-', '+').Replace('_', '/');
        std += (std.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        byte[] bytes;
        try { bytes = Convert.FromBase64String(std); }
        catch (FormatException) { throw new LinkException("malformed", "invalid base64url"); }
        // Re-encoding must give back the input, which refuses strings whose unused trailing bits
        // are non-zero.
        if (B64u(bytes) != s)
            throw new LinkException("non-canonical", "non-canonical base64url");
        if (length is { } l && bytes.Length != l)
            throw new LinkException("malformed", $"expected {l} bytes, got {bytes.Length}");
        return bytes;
    }

    private static bool IsB64uChar(char c) =>
        (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_';

    public static byte[] U32Be(uint n) { byte[] b = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, n); return b; }
    public static byte[] U64Be(ulong n) { byte[] b = new byte[8]; System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(b, n); return b; }
    /// <summary>
    /// Latin-1 maps each char to one byte, so for ASCII input this is the ASCII bytes.
    /// </summary>
    public static byte[] Ascii(string s) => Encoding.Latin1.GetBytes(s);
    public static byte[] Concat(params byte[][] parts)
    {
        byte[] o = new byte[parts.Sum(p => p.Length)];
        int off = 0;
        foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, o, off, p.Length); off += p.Length; }
        return o;
    }

    /// <summary>Encode a plain payload object to the message body bytes (RFC 8785 canonical form).</summary>
    public static byte[] Encode(object value) =>
        Encoding.UTF8.GetBytes(CanonicalJson.Serialize(value));

    /// <summary>Canonical (RFC 8785) JSON text of a plain value — the exact bytes a signature
    /// covers (protocol-link.md §5).</summary>
    public static string CanonicalString(object value) => CanonicalJson.Serialize(value);

    /// <summary>Build a message payload dictionary with "t" first (CanonicalJson sorts anyway).</summary>
    public static Dictionary<string, object?> Msg(string type, params (string Key, object? Value)[] members)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal) { ["t"] = type };
        foreach ((string k, object? v) in members) d[k] = v;
        return d;
    }

    /// <summary>Decode one message body into a JSON value for a payload handler. The bytes must
    /// already be the canonical serialization (re-serializing reproduces them exactly), so each
    /// message has one canonical form and the root must be an object with a string "t". The
    /// document is disposed if any check fails.</summary>
    public static LinkMessage Decode(ReadOnlySpan<byte> body)
    {
        // Invalid UTF-8 turns into U+FFFD here and then fails the byte-for-byte comparison below.
        string s = Encoding.UTF8.GetString(body);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(s, new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException)
        {
            // Not valid JSON at all.
            throw new LinkException("malformed", "invalid JSON");
        }
        // Re-serializing must reproduce the received bytes exactly — number forms (10.0, 1e2,
        // -0), escape choices, nesting and member order all resolved by the common codec.
        string canonical;
        try { canonical = CanonicalJson.Canonicalize(doc.RootElement); }
        catch (CanonicalJsonException ex)
        {
            // Anything the canonicalizer refuses is the non-canonical class.
            doc.Dispose();
            throw new LinkException("non-canonical", ex.Code);
        }
        // Byte equality with the canonical form is the rule that gives each message exactly one
        // encoding.
        if (!Encoding.UTF8.GetBytes(canonical).AsSpan().SequenceEqual(body))
        {
            doc.Dispose();
            throw new LinkException("non-canonical", "body is not canonical JSON");
        }
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String)
        {
            doc.Dispose();
            throw new LinkException("malformed", "message must be an object with string \"t\"");
        }
        return new LinkMessage(doc);
    }
}

/// <summary>A decoded link message: JSON tree plus typed accessors that throw LinkException{"malformed"}.
/// Dispose releases the underlying document.</summary>
public sealed class LinkMessage : IDisposable
{
    private JsonDocument doc;
    public LinkMessage(JsonDocument doc) => this.doc = doc;
    public JsonElement Root => doc.RootElement;
    /// <summary>
    /// Decode has already checked that "t" exists and is a string, so this cannot fail.
    /// </summary>
    public string Type => Root.GetProperty("t").GetString()!;
    public bool Has(string key) => Root.TryGetProperty(key, out _);
    public JsonElement? Get(string key) => Root.TryGetProperty(key, out var e) ? e : null;
    public string Str(string key, int max = 256) =>
        Root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String && e.GetString()!.Length <= max
            ? e.GetString()! : throw new LinkException("malformed", "field " + key);
    public string? StrOrNull(string key) =>
        Root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    public long Int(string key, long min, long max) =>
        Root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long v) && v >= min && v <= max
            ? v : throw new LinkException("malformed", "field " + key);
    public bool Bool(string key) =>
        Root.TryGetProperty(key, out var e) && (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False)
            ? e.GetBoolean() : throw new LinkException("malformed", "field " + key);
    /// <summary>Reject unknown fields (protocol-link.md §4).</summary>
    public void OnlyKeys(params string[] keys)
    {
        // Any property not listed is refused, whatever its value.
        foreach (JsonProperty p in Root.EnumerateObject())
            if (Array.IndexOf(keys, p.Name) < 0) throw new LinkException("malformed", "unknown field " + p.Name + " in " + Type);
    }
    public void Dispose() => doc.Dispose();
}
