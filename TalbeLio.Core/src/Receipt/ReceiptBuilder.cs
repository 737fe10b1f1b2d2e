/*
 * Defines the inputs for a cleanup receipt: records for items, rules, storage volumes and the rule
 * pack, plus build options and an exception that carries a stable code. CleanupReceipt.Parse turns
 * receipt JSON into a CleanupReceipt in three steps: a strict decode, then schema validation, then
 * canonicalization of the root and reading of its hash, sequence, signature and device key.
 */
using System.Collections.Immutable;
using System.Formats.Asn1;
using System.Security.Cryptography;
using TalbeLio.Core.Json;

namespace TalbeLio.Core.Receipt;

/// <summary>Semantic rejection with a stable code (SPEC §9 buildCleanupReceipt).</summary>
public sealed class ReceiptException : Exception
{
    /// <summary>
    /// Code holds a short category that callers can match on, separate from the readable message;
    /// Parse uses "decode" for both decode and schema failures.
    /// </summary>
    public ReceiptException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}

public sealed record ReceiptItemInput(string RuleId, string Risk, long Bytes, string? Path = null);
public sealed record ReceiptRuleInput(string RuleId, string Risk, long Items, long Bytes);
public sealed record ReceiptVolume(long FreeBytes, long TotalBytes);
public sealed record ReceiptTransparencyRef(string LogId, long LeafIndex, long TreeSize, string RootHash);
/// <summary>
/// PackSha256 and Transparency default to null, so a pack can be given by id and version alone.
/// </summary>
public sealed record ReceiptRulePack(string PackId, string Version, string? PackSha256 = null, ReceiptTransparencyRef? Transparency = null);

/// <summary>Semantic cleanup input; the builder does no filesystem access.</summary>
public sealed class ReceiptInput
{
    public string Kind { get; init; } = "cleanup";
    public string EngineVersion { get; init; } = "0.1.0";

    /// <summary>"android" or "windows" (SPEC §8.4).</summary>
    public required string Platform { get; init; }

    /// <summary>"completed" | "partial" | "failed" | "rolled-back" (SPEC §12).</summary>
    public required string Status { get; init; }
    public required string StartedAt { get; init; }
    public required string FinishedAt { get; init; }
    public required ReceiptRulePack RulePack { get; init; }
    /// <summary>
    /// Items and Rules have no initializer, so they stay null unless the caller sets them.
    /// </summary>
    public IReadOnlyList<ReceiptItemInput> Items { get; init; }
    public IReadOnlyList<ReceiptRuleInput> Rules { get; init; }
    public long Skipped { get; init; }
    /// <summary>
    /// Holds before and after volume snapshots as one nullable pair, so both are present or neither
    /// is.
    /// </summary>
    public (ReceiptVolume Before, ReceiptVolume After)? Storage { get; init; }
}

public sealed class ReceiptBuildOptions
{
    /// <summary>32-byte Ed25519 device key seed.</summary>
    public byte[]? DeviceKeySeed { get; init; }

    /// <summary>Per-device HMAC key for the item commitment's leaves (SPEC §7.1).</summary>
    public byte[]? DeviceSecret { get; init; }
    public DateTimeOffset? Now { get; init; }
    public string? ReceiptId { get; init; }
}

/// <summary>A parsed, strictly validated cleanup receipt.</summary>
public sealed class CleanupReceipt
{
    /// <summary>
    /// Because the constructor is internal, code outside this assembly can only get a receipt
    /// through Parse.
    /// </summary>
    internal CleanupReceipt(string canonical, string hash, long seq, string? signature, string? devicePublicKey)
    {
        Canonical = canonical;
        Hash = hash;
        Seq = seq;
        Signature = signature;
        DevicePublicKey = devicePublicKey;
    }

    /// <summary>The RFC 8785 canonical JSON text.</summary>
    public string Canonical { get; }
    public string Hash { get; }
    public long Seq { get; }
    public string? Signature { get; }
    public string? DevicePublicKey { get; }

    /// <summary>
    /// Strict duplicate-aware decode + semantic validation (SPEC §9
    /// parseCleanupReceipt).
    /// </summary>
    public static CleanupReceipt Parse(string json)
    {
        // The document is disposed when Parse returns, so only extracted strings and numbers may
        // outlive it.
        using var doc = CleanupReceipts.ParseStrict(json, "decode");
        var errors = ReceiptSchema.Validate(doc.RootElement);
        if (errors.Count > 0)
        {
            // Only the first three errors are joined with "; ", so five errors produce a message
            // that names three of them.
            throw new ReceiptException("decode", "not a receipt: " + string.Join("; ", errors.Take(3)));
        }
        var r = doc.RootElement;
        // The GetProperty calls throw KeyNotFoundException if a property is missing. They rely on
        // the schema check above for hash, seq and device.publicKey, while signature and device
        // may be absent and then give null.
        return new CleanupReceipt(
            CanonicalJson.Canonicalize(r),
            r.GetProperty("hash").GetString()!,
            r.GetProperty("seq").GetInt64(),
            r.TryGetProperty("signature", out var sig) ? sig.GetString() : null,
            r.TryGetProperty("device", out var dev) ? dev.GetProperty("publicKey").GetString() : null);
    }
}
