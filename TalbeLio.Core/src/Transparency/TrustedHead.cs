/*
 * Defines a log head (id, tree size, root hash, timestamp) that is written to canonical JSON and
 * read back with checks. It also defines an exception that carries a code beside its message, and
 * a result that pairs a head with a leaf index and a hash.
 */
using System.Text.Json;
using TalbeLio.Core.Json;

namespace TalbeLio.Core.Transparency;

public sealed class TransparencyException : Exception
{
    public TransparencyException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}

public sealed record TrustedHead(string LogId, long TreeSize, string RootHash, long Timestamp)
{
    public string ToJson()
    {
        var dict = new Dictionary<string, object?>
        {
            ["logId"] = LogId,
            ["treeSize"] = TreeSize,
            ["rootHash"] = RootHash,
            ["timestamp"] = Timestamp,
        };
        return CanonicalJson.Canonicalize(JsonSerializer.Serialize(dict));
    }

    public static TrustedHead FromJson(string json)
    {
        // Malformed JSON, missing keys or non-integer numbers make these JsonDocument calls throw
        // rather than return a partial head.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var th = new TrustedHead(
            root.GetProperty("logId").GetString()!,
            root.GetProperty("treeSize").GetInt64(),
            root.GetProperty("rootHash").GetString()!,
            root.GetProperty("timestamp").GetInt64());
        // Only the root hash format and a non-negative tree size are checked here.
        if (!Merkle.IsHash(th.RootHash) || th.TreeSize < 0) throw new FormatException("invalid trusted head");
        return th;
    }
}

public sealed record PackTransparencyResult(TrustedHead TrustedHead, long LeafIndex, string PackSha256);
