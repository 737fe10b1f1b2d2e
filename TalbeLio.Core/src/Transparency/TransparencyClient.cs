/*
 * Checks the shape of signed tree heads and proof bundles, then verifies them in layers: a
 * signature over a canonical signing input, time and log-id checks, append-only growth against the
 * caller's previous head, and finally that a rule pack's canonical hash matches a logged entry
 * included under the signed root. Nothing is stored here; each entry point takes the previous head
 * and returns the new one or throws a TransparencyException whose code names the failed check. The
 * schema checks run first, so the later GetProperty and GetString calls rely on them for their
 * properties and kinds.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalbeLio.Core.Json;

namespace TalbeLio.Core.Transparency;

/// <summary>
/// Client side of the rule pack transparency log: verify a tree head, a
/// consistency proof, inclusion of a rule pack, then accept bytes. Pure
/// functions — the caller holds the trusted state.
/// </summary>
public static partial class TransparencyClient
{
    /// <summary>Default log instance.</summary>
    public const string DefaultLogId = "safecleanup.rulepack-log.v1";

    // -- schema (v1) --------------------------------------------------------

    [GeneratedRegex("^[a-z0-9]+([._-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentRe();

    /// <summary>
    /// 86 base64 characters plus "==" padding decode to exactly 64 bytes, the length checked again
    /// after decoding.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9+/]{86}==$", RegexOptions.CultureInvariant)]
    private static partial Regex SignatureRe();

    /// <summary>
    /// Three dot-separated digit groups with nothing around them, so "1.2" and "v1.2.3" are
    /// rejected.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRe();

    /// <summary>
    /// Requires an explicit zone, either Z or a ±hh:mm offset; fractional seconds are optional.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}[Tt]\d{2}:\d{2}:\d{2}(\.\d+)?([Zz]|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant)]
    private static partial Regex DateTimeRe();

    /// <summary>
    /// True only when the object has no keys outside the list and every listed key is present, so
    /// it cannot express optional keys.
    /// </summary>
    private static bool OnlyKeys(JsonElement o, params string[] keys) =>
        o.EnumerateObject().All(p => Array.IndexOf(keys, p.Name) >= 0) &&
        keys.All(k => o.TryGetProperty(k, out _));

    /// <summary>
    /// The raw-text digit check rejects a minus sign, a decimal point or an exponent, so each
    /// accepted size has a single spelling and "-0" cannot pass as 0.
    /// </summary>
    private static bool Size(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var n) && n is >= 0 and <= Merkle.MaxSafeInteger &&
        v.GetRawText().All(char.IsAsciiDigit);

    /// <summary>
    /// The string kind is checked before the predicate runs, which is why GetString is not null
    /// here.
    /// </summary>
    private static bool Str(JsonElement o, string k, Func<string, bool> ok) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String && ok(v.GetString()!);

    private static bool Const(JsonElement o, string k, string value) =>
        Str(o, k, s => s == value);

    private static bool IsLogId(string s) => s.Length <= 128 && IdentRe().IsMatch(s);

    /// <summary>
    /// schemaVersion is compared on its raw text, so 1.0 or "1" fails where the number 1 passes.
    /// </summary>
    public static bool IsSignedTreeHeadShape(JsonElement s) =>
        s.ValueKind == JsonValueKind.Object &&
        OnlyKeys(s, "kind", "schemaVersion", "logId", "treeSize", "rootHash", "timestamp", "keyId", "signature") &&
        Const(s, "kind", "sth") && s.GetProperty("schemaVersion").GetRawText() == "1" &&
        Str(s, "logId", IsLogId) && Size(s, "treeSize") &&
        Str(s, "rootHash", Merkle.IsHash) && Size(s, "timestamp") &&
        Str(s, "keyId", Merkle.IsHash) && Str(s, "signature", x => SignatureRe().IsMatch(x));

    private static bool IsEntryShape(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object &&
        OnlyKeys(e, "type", "packId", "version", "publishedAt", "packSha256") &&
        Const(e, "type", "rulepack") &&
        Str(e, "packId", IsLogId) && Str(e, "version", x => VersionRe().IsMatch(x)) &&
        Str(e, "publishedAt", x => DateTimeRe().IsMatch(x)) &&
        Str(e, "packSha256", Merkle.IsHash);

    /// <summary>
    /// Accepts an empty array; the limit is 64 hashes.
    /// </summary>
    private static bool IsProof(JsonElement p) =>
        p.ValueKind == JsonValueKind.Array && p.GetArrayLength() <= 64 &&
        p.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String && Merkle.IsHash(x.GetString()!));

    public static bool IsProofBundleShape(JsonElement b)
    {
        if (b.ValueKind != JsonValueKind.Object) return false;
        string[] allowed = ["kind", "schemaVersion", "logId", "entry", "leafIndex", "inclusionProof", "sth", "consistency"];
        if (!b.EnumerateObject().All(p => Array.IndexOf(allowed, p.Name) >= 0)) return false;
        // The first seven allowed keys are required, and only "consistency" may be left out.
        if (!allowed[..7].All(k => b.TryGetProperty(k, out _))) return false;
        if (!(Const(b, "kind", "proof-bundle") && b.GetProperty("schemaVersion").GetRawText() == "1" && Str(b, "logId", IsLogId))) return false;
        if (!IsEntryShape(b.GetProperty("entry")) || !Size(b, "leafIndex") || !IsProof(b.GetProperty("inclusionProof")) || !IsSignedTreeHeadShape(b.GetProperty("sth"))) return false;
        // Each consistency step must be an object holding exactly fromSize and proof; an empty
        // array passes.
        if (b.TryGetProperty("consistency", out var c))
        {
            if (c.ValueKind != JsonValueKind.Array) return false;
            foreach (var p in c.EnumerateArray())
                if (p.ValueKind != JsonValueKind.Object || !OnlyKeys(p, "fromSize", "proof") || !Size(p, "fromSize") || !IsProof(p.GetProperty("proof")))
                    return false;
        }
        return true;
    }

    // -- verification ------------------------------------------------------

    /// <summary>Domain-separated signing input (safecleanup-sth-v1).</summary>
    public static byte[] SthSigningBytes(string logId, long treeSize, string rootHash, long timestamp) =>
        Encoding.UTF8.GetBytes(CanonicalJson.Canonicalize(JsonSerializer.Serialize(
            new Dictionary<string, object>
            {
                ["type"] = SthSignatureType,
                ["logId"] = logId,
                ["treeSize"] = treeSize,
                ["rootHash"] = rootHash,
                ["timestamp"] = timestamp,
            })));

    /// <summary>
    /// The value is the "type" field of every signing input, so changing it changes the bytes each
    /// signature must cover.
    /// </summary>
    public const string SthSignatureType = "safecleanup-sth-v1";

    /// <summary>Verify sth.signature against the trusted log keys.</summary>
    public static bool VerifySignedTreeHead(JsonElement sth, IReadOnlyList<Ed25519PublicKey> trustedLogKeys)
    {
        // Running the shape check first is what lets the later GetProperty, GetString and GetInt64
        // calls go without checks.
        if (!IsSignedTreeHeadShape(sth)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(sth.GetProperty("signature").GetString()!); }
        catch (FormatException) { return false; }
        // A valid base64 string of the wrong length is refused here, before any key is tried.
        if (sig.Length != 64) return false;
        var msg = SthSigningBytes(
            sth.GetProperty("logId").GetString()!,
            sth.GetProperty("treeSize").GetInt64(),
            sth.GetProperty("rootHash").GetString()!,
            sth.GetProperty("timestamp").GetInt64());
        // Succeeds if any one trusted key verifies; an empty key list always yields false.
        return trustedLogKeys.Any(k => k.Verify(msg, sig));
    }

    /// <summary>
    /// Accept a new STH against the last one seen, or throw (nothing in this
    /// method mutates <paramref name="prev"/>, so a throw leaves the
    /// caller's head untouched).
    /// </summary>
    public static TrustedHead AdvanceTrustedHead(
        TrustedHead? prev,
        JsonElement sth,
        IReadOnlyList<string>? consistency,
        IReadOnlyList<Ed25519PublicKey> trustedLogKeys,
        string? expectedLogId = null,
        DateTimeOffset? now = null,
        TimeSpan? maxFutureSkew = null,
        TimeSpan? maxAge = null)
    {
        // An explicit expectedLogId wins, then the previous head's log, then DefaultLogId.
        string expectedLog = expectedLogId ?? prev?.LogId ?? DefaultLogId;
        // The signature is checked before any field is used, so no unsigned value reaches a later
        // comparison.
        if (!VerifySignedTreeHead(sth, trustedLogKeys))
            throw new TransparencyException("sth-signature-invalid", "signed tree head did not verify");
        var logId = sth.GetProperty("logId").GetString()!;
        var size = sth.GetProperty("treeSize").GetInt64();
        var root = sth.GetProperty("rootHash").GetString()!;
        var sthTime = sth.GetProperty("timestamp").GetInt64();
        if (logId != expectedLog) throw new TransparencyException("log-id-mismatch", $"expected {expectedLog}, got {logId}");
        var currentTimeMs = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // The default allows 24 hours of skew, so an STH stamped 25 hours ahead of now throws.
        if (sthTime > currentTimeMs + (long)(maxFutureSkew ?? MaxFutureSkew).TotalMilliseconds)
            throw new TransparencyException("timestamp-in-future", $"STH timestamp {sthTime} is in the future");
        var age = maxAge ?? MaxSthAge;
        // NoMaxAge and any other negative span switch the check off. Example: with the 30-day
        // default, an STH 40 days old has an age above 2,592,000,000 ms and throws, and the
        // message shows 40 days after integer division by 86,400,000.
        if (age != NoMaxAge && age >= TimeSpan.Zero && currentTimeMs - sthTime > (long)age.TotalMilliseconds)
            throw new TransparencyException("sth-stale",
                $"STH is {(currentTimeMs - sthTime) / 86_400_000L} days old (max {(long)age.TotalDays}); the update source may be frozen");
        var next = new TrustedHead(logId, size, root, sthTime);
        // With no previous head, a signed, well-timed STH is taken as is.
        if (prev is null) return next;
        if (prev.LogId != logId) throw new TransparencyException("log-id-mismatch", $"trusted head is for {prev.LogId}");
        if (size < prev.TreeSize) throw new TransparencyException("tree-shrunk", $"tree size {size} < last seen {prev.TreeSize}");
        // Equal sizes need no proof: a different root means two histories for one size.
        if (size == prev.TreeSize)
        {
            if (root != prev.RootHash)
                throw new TransparencyException("split-view", $"two different roots for tree size {size}");
            // At equal size and root, an older or equal timestamp keeps prev, so replaying an old
            // STH cannot move the head's time back.
            return sthTime > prev.Timestamp ? next : prev; // replay guard: only move forward
        }
        if (sthTime < prev.Timestamp)
            throw new TransparencyException("timestamp-regressed", "larger tree with older timestamp");
        // A previous head of size 0 has nothing to stay consistent with, so growth from it needs
        // no proof.
        if (prev.TreeSize > 0)
        {
            if (consistency is null || consistency.Count == 0)
                throw new TransparencyException("consistency-proof-missing", $"need a consistency proof {prev.TreeSize} -> {size}");
            if (!Merkle.VerifyConsistency(prev.TreeSize, size, prev.RootHash, root, consistency))
                throw new TransparencyException("consistency-proof-invalid",
                    $"tree {size} is not an append-only extension of {prev.TreeSize} (possible split view)");
        }
        return next;
    }

    /// <summary>
    /// The pinned STH: verifies, refuses an STH more than
    /// <see cref="MaxFutureSkew"/> ahead, and skips the previous-head checks
    /// (none exist). The staleness check is skipped too; callers with their
    /// own baseline should use <see cref="AdvanceTrustedHead"/> with that
    /// head as <c>prev</c>.
    /// </summary>
    public static TrustedHead PinnedHead(string sthJson, IReadOnlyList<Ed25519PublicKey> trustedLogKeys, DateTimeOffset? now = null)
    {
        // The document is disposed on return, after AdvanceTrustedHead has read the values it
        // keeps.
        using var doc = JsonDocument.Parse(sthJson);
        // A null prev and NoMaxAge leave only the signature, log-id and future-timestamp checks
        // active.
        return AdvanceTrustedHead(null, doc.RootElement, null, trustedLogKeys, now: now, maxAge: NoMaxAge);
    }

    /// <summary>No staleness bound.</summary>
    public static readonly TimeSpan NoMaxAge = Timeout.InfiniteTimeSpan;

    /// <summary>Allowance for clock skew on an STH timestamp from the future.</summary>
    public static readonly TimeSpan MaxFutureSkew = TimeSpan.FromHours(24);

    /// <summary>
    /// Default staleness bound: an STH older than this means the update
    /// source may be frozen — surfaced as a failure, never silently accepted.
    /// </summary>
    public static readonly TimeSpan MaxSthAge = TimeSpan.FromDays(30);

    // -- rule pack inclusion ----------------------------------------------

    /// <summary>Leaf data for a log entry: canonical JSON of the entry object.</summary>
    public static byte[] EntryLeafData(JsonElement entry) => CanonicalJson.CanonicalUtf8(entry);

    /// <summary>SHA-256 hex over the canonical JSON of a rule pack object.</summary>
    public static string RulePackDigest(JsonElement pack) =>
        Convert.ToHexStringLower(SHA256.HashData(CanonicalJson.CanonicalUtf8(pack)));

    /// <summary>
    /// Full transparency check for one rule pack against the log:
    /// STH signature, optional consistency step from <paramref name="prev"/>,
    /// entry-to-pack binding, then inclusion. Throws to refuse; on success
    /// returns the advanced head.
    /// </summary>
    public static PackTransparencyResult VerifyRulePack(
        JsonElement pack, JsonElement bundle, TrustedHead? prev,
        IReadOnlyList<Ed25519PublicKey> trustedLogKeys, DateTimeOffset? now = null,
        string? expectedLogId = null, TimeSpan? maxSthAge = null)
    {
        if (!IsProofBundleShape(bundle)) throw new TransparencyException("schema-invalid", "not a proof bundle");
        var sth = bundle.GetProperty("sth");
        // The bundle's logId is otherwise checked only for shape, so it is tied to the signed one
        // here.
        if (bundle.GetProperty("logId").GetString() != sth.GetProperty("logId").GetString())
            throw new TransparencyException("log-id-mismatch", "bundle and STH disagree on log id");
        var size = sth.GetProperty("treeSize").GetInt64();

        List<string>? consistency = null;
        // A step is picked only when the tree grew from a non-empty prev; the first step whose
        // fromSize equals prev.TreeSize wins. If none matches, consistency stays null and
        // AdvanceTrustedHead throws "consistency-proof-missing".
        if (prev is { TreeSize: > 0 } && prev.TreeSize < size && bundle.TryGetProperty("consistency", out var steps))
            foreach (var s in steps.EnumerateArray())
                if (s.GetProperty("fromSize").GetInt64() == prev.TreeSize)
                {
                    consistency = s.GetProperty("proof").EnumerateArray().Select(x => x.GetString()!).ToList();
                    break;
                }

        // The head is advanced before the pack checks but only returned at the end, so any later
        // throw leaves the caller without a new head.
        var newHead = AdvanceTrustedHead(prev, sth, consistency, trustedLogKeys, expectedLogId, now, maxAge: maxSthAge);

        string digest;
        // A pack that cannot be canonicalized is reported under the same code as a hash mismatch.
        try { digest = RulePackDigest(pack); }
        catch (CanonicalJsonException) { throw new TransparencyException("pack-hash-mismatch", "rule pack cannot be canonicalized"); }
        var entry = bundle.GetProperty("entry");
        if (entry.GetProperty("packSha256").GetString() != digest)
            throw new TransparencyException("pack-hash-mismatch", "rule pack bytes differ from the logged entry");
        // StringOrNull gives null for a missing or non-string field, which can never equal the
        // entry's schema-checked strings, so such a pack is refused.
        if (entry.GetProperty("packId").GetString() != StringOrNull(pack, "packId") ||
            entry.GetProperty("version").GetString() != StringOrNull(pack, "version") ||
            entry.GetProperty("publishedAt").GetString() != StringOrNull(pack, "publishedAt"))
            throw new TransparencyException("entry-mismatch", "logged entry metadata does not match the pack");

        var leafIndex = bundle.GetProperty("leafIndex").GetInt64();
        var proof = bundle.GetProperty("inclusionProof").EnumerateArray().Select(x => x.GetString()!).ToList();
        // The leaf is hashed from the canonical entry rather than the pack, and the inclusion is
        // checked under the signed root and size, so an entry absent from the tree fails even when
        // its hash matches the pack.
        if (!Merkle.VerifyInclusion(Merkle.LeafHash(EntryLeafData(entry)), leafIndex, size, proof, sth.GetProperty("rootHash").GetString()!))
            throw new TransparencyException("not-included", $"pack is not included in tree of size {size}");

        return new PackTransparencyResult(newHead, leafIndex, digest);
    }

    /// <summary>
    /// A pack that is not an object yields null for every field.
    /// </summary>
    private static string? StringOrNull(JsonElement pack, string k) =>
        pack.ValueKind == JsonValueKind.Object && pack.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>String-taking overload over <see cref="VerifyRulePack(JsonElement, JsonElement, TrustedHead?, IReadOnlyList{Ed25519PublicKey}, DateTimeOffset?, string?, TimeSpan?)"/>.</summary>
    public static PackTransparencyResult VerifyRulePack(
        string packJson, string bundleJson, TrustedHead? prev,
        IReadOnlyList<Ed25519PublicKey> trustedLogKeys, DateTimeOffset? now = null,
        TimeSpan? maxSthAge = null)
    {
        // pack is nullable so the catch can dispose it when only the second parse fails; bundle is
        // never assigned on that path.
        JsonDocument? pack = null, bundle;
        try { pack = JsonDocument.Parse(packJson); bundle = JsonDocument.Parse(bundleJson); }
        catch (JsonException e) { pack?.Dispose(); throw new TransparencyException("schema-invalid", e.Message); }
        // Both documents stay alive for the whole verification, since the JsonElements read from
        // them are only valid while their document is undisposed.
        using (pack)
        using (bundle)
            return VerifyRulePack(pack.RootElement, bundle.RootElement, prev, trustedLogKeys, now, maxSthAge: maxSthAge);
    }

    /// <summary>
    /// Formats with the invariant culture, so the digits do not depend on the current culture.
    /// </summary>
    internal static string Invariant(long n) => n.ToString(CultureInfo.InvariantCulture);
}
